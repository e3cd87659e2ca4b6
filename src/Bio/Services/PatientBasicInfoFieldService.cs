/*
 * Serves a fixed, in-memory catalogue of patient and hospitalisation field definitions and reads
 * one field's value for a given patient from the database. A static constructor builds the
 * catalogue once and indexes the same definition objects three ways: by enum id, by field key and
 * by Guid. Every lookup then hides definitions whose IsValid is false. GetValue resolves a Guid to
 * a definition, opens a fresh context from the factory, and picks a reader by the definition's
 * table name, then by its field key. The hospital stay length is not read from a column: it is
 * computed in whole days from the stored start and end dates, with a second, re-querying path when
 * the first gives null.
 */
using Microsoft.EntityFrameworkCore;
using Bio.Models;

namespace Bio.Services
{
    /// <summary>
    /// 患者基本信息和住院信息字段配置服务
    /// </summary>
    public class PatientBasicInfoFieldService : IPatientBasicInfoFieldService
    {
        /// <summary>
        /// Master catalogue keyed by enum value. The other two dictionaries are built from it and
        /// hold references to the same definition objects, so setting IsValid on one instance
        /// changes what every lookup returns.
        /// </summary>
        private static readonly Dictionary<PatientBasicInfoFieldId, PatientBasicInfoFieldDefinition> _fieldDefinitions;
        /// <summary>
        /// Index by FieldKey using the default, case-sensitive string comparer, so "Name" does not
        /// find the "name" definition.
        /// </summary>
        private static readonly Dictionary<string, PatientBasicInfoFieldDefinition> _fieldKeyDictionary;
        /// <summary>
        /// Index by the hard-coded Guid of each definition; GetValue(Guid, Guid, Guid) resolves
        /// through this one.
        /// </summary>
        private static readonly Dictionary<Guid, PatientBasicInfoFieldDefinition> _fieldGuidDictionary;
        /// <summary>
        /// Each value read creates and disposes its own context from this factory, so no context is
        /// shared between calls.
        /// </summary>
        private readonly IDbContextFactory<CubeDbContext> _contextFactory;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="contextFactory">数据库上下文工厂</param>
        public PatientBasicInfoFieldService(IDbContextFactory<CubeDbContext> contextFactory)
        {
            // Only the factory belongs to the instance; the catalogue is static and shared by
            // every instance of the service.
            _contextFactory = contextFactory;
        }

        /// <summary>
        /// Runs once, before the first use of the type. The definitions dictionary must be built
        /// before the two indexes, because both are derived from it.
        /// </summary>
        static PatientBasicInfoFieldService()
        {
            _fieldDefinitions = InitializeFieldDefinitions();
            // ToDictionary throws ArgumentException on a repeated key. Two definitions with the
            // same FieldKey would make the static constructor fail, and every later use of the
            // type would then throw TypeInitializationException.
            _fieldKeyDictionary = _fieldDefinitions.ToDictionary(f => f.Value.FieldKey, f => f.Value);
            // The same rule holds for Guids: each Id in the catalogue must be unique, or type
            // initialisation fails.
            _fieldGuidDictionary = _fieldDefinitions.Values.ToDictionary(f => f.Id, f => f);
        }

        /// <summary>
        /// 初始化字段定义配置
        /// </summary>
        /// <returns>字段定义字典</returns>
        private static Dictionary<PatientBasicInfoFieldId, PatientBasicInfoFieldDefinition> InitializeFieldDefinitions()
        {
            // Twenty-one definitions are listed: eighteen map to the patient table and three to
            // patient_hospitalized. A new entry here also needs a matching FieldKey arm in
            // GetPatientTableValue or GetHospitalizedTableValue, because the readers match on
            // FieldKey, not ColumnName; without one, GetValue returns null for it. OptionSet is
            // filled only where DataType is "选择" and stays null elsewhere.
            return new Dictionary<PatientBasicInfoFieldId, PatientBasicInfoFieldDefinition>
            {
                // 患者基本信息字段
                [PatientBasicInfoFieldId.Name] = new PatientBasicInfoFieldDefinition
                {
                    Id = Guid.Parse("16e9ced0-1282-4c2b-aadd-92a7f04f2cac"),
                    FieldKey = "name",
                    DisplayName = "姓名",
                    DataType = "文本",
                    SchemaName = "public",
                    TableName = "patient",
                    ColumnName = "name"
                },

                [PatientBasicInfoFieldId.Gender] = new PatientBasicInfoFieldDefinition
                {
                    Id = Guid.Parse("1a197bf0-d348-426d-8601-372d2a19749b"),
                    FieldKey = "gender",
                    DisplayName = "性别",
                    DataType = "选择",
                    SchemaName = "public",
                    TableName = "patient",
                    ColumnName = "gender",
                    OptionSet = new List<string> { "男", "女" }
                },

                [PatientBasicInfoFieldId.MedicalRecordNumber] = new PatientBasicInfoFieldDefinition
                {
                    Id = Guid.Parse("ee9648d7-0b6b-4ed7-8432-420f6159c293"),
                    FieldKey = "medical_record_number",
                    DisplayName = "病案号",
                    DataType = "文本",
                    SchemaName = "public",
                    TableName = "patient",
                    ColumnName = "medical_record_number"
                },

                [PatientBasicInfoFieldId.Age] = new PatientBasicInfoFieldDefinition
                {
                    Id = Guid.Parse("2b805ced-ff03-43bd-bc6d-cc5306bebf4a"),
                    FieldKey = "age",
                    DisplayName = "年龄",
                    DataType = "数值",
                    SchemaName = "public",
                    TableName = "patient",
                    ColumnName = "age"
                },

                [PatientBasicInfoFieldId.SidNumber] = new PatientBasicInfoFieldDefinition
                {
                    Id = Guid.Parse("038613c7-fda3-4dd9-90df-eef93b68c2e4"),
                    FieldKey = "sid_number",
                    DisplayName = "证件号码",
                    DataType = "文本",
                    SchemaName = "public",
                    TableName = "patient",
                    ColumnName = "sid_number"
                },

                [PatientBasicInfoFieldId.Birthday] = new PatientBasicInfoFieldDefinition
                {
                    Id = Guid.Parse("c1f2f034-6492-4649-8c31-42b09480332d"),
                    FieldKey = "birthday",
                    DisplayName = "出生日期",
                    DataType = "日期",
                    SchemaName = "public",
                    TableName = "patient",
                    ColumnName = "birthday"
                },

                [PatientBasicInfoFieldId.MaritalStatus] = new PatientBasicInfoFieldDefinition
                {
                    Id = Guid.Parse("e58907dd-4ea7-426d-9528-724b55338e72"),
                    FieldKey = "marital_status",
                    DisplayName = "婚姻状况",
                    DataType = "选择",
                    SchemaName = "public",
                    TableName = "patient",
                    ColumnName = "marital_status",
                    OptionSet = new List<string> { "未婚", "已婚", "离异", "丧偶" }
                },

                [PatientBasicInfoFieldId.SidType] = new PatientBasicInfoFieldDefinition
                {
                    Id = Guid.Parse("047a9cc5-de09-4b7c-a62e-8e0ef50d7846"),
                    FieldKey = "sid_type",
                    DisplayName = "证件类型",
                    DataType = "选择",
                    SchemaName = "public",
                    TableName = "patient",
                    ColumnName = "sid_type",
                    OptionSet = new List<string> { "身份证", "护照", "军官证", "其他" }
                },

                [PatientBasicInfoFieldId.Nation] = new PatientBasicInfoFieldDefinition
                {
                    Id = Guid.Parse("5d5cf802-19c3-4dbb-a763-cde860e54d19"),
                    FieldKey = "nation",
                    DisplayName = "民族",
                    DataType = "文本",
                    SchemaName = "public",
                    TableName = "patient",
                    ColumnName = "nation"
                },

                [PatientBasicInfoFieldId.NativePlace] = new PatientBasicInfoFieldDefinition
                {
                    Id = Guid.Parse("fd3f9b78-23a0-4fd2-a479-f970bc27b752"),
                    FieldKey = "native_place",
                    DisplayName = "籍贯",
                    DataType = "文本",
                    SchemaName = "public",
                    TableName = "patient",
                    ColumnName = "native_place"
                },

                [PatientBasicInfoFieldId.Education] = new PatientBasicInfoFieldDefinition
                {
                    Id = Guid.Parse("1d993dfb-6717-4282-91ca-386a51783b48"),
                    FieldKey = "education",
                    DisplayName = "教育程度",
                    DataType = "选择",
                    SchemaName = "public",
                    TableName = "patient",
                    ColumnName = "education",
                    OptionSet = new List<string> { "小学", "初中", "高中", "大专", "本科", "硕士", "博士" }
                },

                [PatientBasicInfoFieldId.Occupation] = new PatientBasicInfoFieldDefinition
                {
                    Id = Guid.Parse("3f58257a-269f-4307-8127-8ddf215db176"),
                    FieldKey = "occupation",
                    DisplayName = "职业",
                    DataType = "文本",
                    SchemaName = "public",
                    TableName = "patient",
                    ColumnName = "occupation"
                },

                [PatientBasicInfoFieldId.Email] = new PatientBasicInfoFieldDefinition
                {
                    Id = Guid.Parse("806d0ba6-278b-4449-80a7-fcdb484b3c24"),
                    FieldKey = "email",
                    DisplayName = "邮箱",
                    DataType = "文本",
                    SchemaName = "public",
                    TableName = "patient",
                    ColumnName = "email"
                },

                [PatientBasicInfoFieldId.PhoneType] = new PatientBasicInfoFieldDefinition
                {
                    Id = Guid.Parse("ffd31503-7747-4e56-998e-4dab05490167"),
                    FieldKey = "phone_type",
                    DisplayName = "电话类型",
                    DataType = "文本",
                    SchemaName = "public",
                    TableName = "patient",
                    ColumnName = "phone_type"
                },

                [PatientBasicInfoFieldId.PhoneNumber] = new PatientBasicInfoFieldDefinition
                {
                    Id = Guid.Parse("50a4b234-2871-4b83-bd4c-3ad002e5d74e"),
                    FieldKey = "phone_number",
                    DisplayName = "联系电话",
                    DataType = "文本",
                    SchemaName = "public",
                    TableName = "patient",
                    ColumnName = "phone_number"
                },

                [PatientBasicInfoFieldId.WeixinId] = new PatientBasicInfoFieldDefinition
                {
                    Id = Guid.Parse("36a37ce8-99ea-4520-a3d0-6453f059f717"),
                    FieldKey = "weixin_id",
                    DisplayName = "微信号",
                    DataType = "文本",
                    SchemaName = "public",
                    TableName = "patient",
                    ColumnName = "weixin_id"
                },

                [PatientBasicInfoFieldId.WeixinPhoneNumber] = new PatientBasicInfoFieldDefinition
                {
                    Id = Guid.Parse("046eda4e-1a28-4aae-9cab-cd397f6ae105"),
                    FieldKey = "weixin_phone_number",
                    DisplayName = "微信绑定电话",
                    DataType = "文本",
                    SchemaName = "public",
                    TableName = "patient",
                    ColumnName = "weixin_phone_number"
                },

                [PatientBasicInfoFieldId.ContactPhone] = new PatientBasicInfoFieldDefinition
                {
                    Id = Guid.Parse("45f76543-9156-4f85-ab40-adb454e2d988"),
                    FieldKey = "contact_phone",
                    DisplayName = "联系人电话",
                    DataType = "文本",
                    SchemaName = "public",
                    TableName = "patient",
                    ColumnName = "contact_phone"
                },

                // 住院信息字段
                [PatientBasicInfoFieldId.HospitalizedStartDate] = new PatientBasicInfoFieldDefinition
                {
                    Id = Guid.Parse("f267de62-3483-4c7c-aae0-8a57f5c9961a"),
                    FieldKey = "hospitalized_start_date",
                    DisplayName = "住院日期",
                    DataType = "日期",
                    SchemaName = "public",
                    TableName = "patient_hospitalized",
                    ColumnName = "hospitalized_start_date"
                },

                [PatientBasicInfoFieldId.HospitalizedEndDate] = new PatientBasicInfoFieldDefinition
                {
                    Id = Guid.Parse("edba812f-4cf3-4a3f-81b7-93ce89041f00"),
                    FieldKey = "hospitalized_end_date",
                    DisplayName = "出院日期",
                    DataType = "日期",
                    SchemaName = "public",
                    TableName = "patient_hospitalized",
                    ColumnName = "hospitalized_end_date"
                },

                [PatientBasicInfoFieldId.HospitalizedDuration] = new PatientBasicInfoFieldDefinition
                {
                    Id = Guid.Parse("81a379b2-b063-4b3f-92af-539d7de107de"),
                    FieldKey = "hospitalized_duration",
                    DisplayName = "住院时长",
                    DataType = "数值",
                    SchemaName = "public",
                    TableName = "patient_hospitalized",
                    ColumnName = "hospitalized_duration"
                }
            };
        }

        /// <summary>
        /// 获取所有字段定义
        /// </summary>
        /// <returns>字段定义列表</returns>
        public List<PatientBasicInfoFieldDefinition> GetAllFields()
        {
            // Returns a new list of the valid definitions sorted by DisplayName using the default,
            // culture-sensitive string comparison. The list is new, but its elements are the
            // shared static instances, so editing one changes it for every caller.
            return _fieldDefinitions.Values
                .Where(f => f.IsValid)
                .OrderBy(f => f.DisplayName)
                .ToList();
        }

        /// <summary>
        /// 根据字段ID获取字段定义
        /// </summary>
        /// <param name="id">字段ID</param>
        /// <returns>字段定义，不存在返回null</returns>
        public PatientBasicInfoFieldDefinition? GetFieldById(PatientBasicInfoFieldId id)
        {
            // An unknown id and a definition marked invalid both give null, so a caller cannot
            // tell the two apart.
            return _fieldDefinitions.TryGetValue(id, out var field) && field.IsValid ? field : null;
        }

        /// <summary>
        /// 根据字段标识获取字段定义
        /// </summary>
        /// <param name="fieldKey">字段标识</param>
        /// <returns>字段定义，不存在返回null</returns>
        public PatientBasicInfoFieldDefinition? GetFieldByKey(string fieldKey)
        {
            // Exact, case-sensitive match on FieldKey. A null key makes Dictionary.TryGetValue
            // throw ArgumentNullException rather than return null.
            return _fieldKeyDictionary.TryGetValue(fieldKey, out var field) && field.IsValid ? field : null;
        }

        /// <summary>
        /// 获取字段定义字典
        /// </summary>
        /// <returns>字段定义字典</returns>
        public Dictionary<PatientBasicInfoFieldId, PatientBasicInfoFieldDefinition> GetFieldDictionary()
        {
            // Builds a fresh dictionary on each call holding only the valid entries. Adding or
            // removing keys in the result does not touch the catalogue, though the definition
            // objects inside are shared.
            return _fieldDefinitions
                .Where(f => f.Value.IsValid)
                .ToDictionary(f => f.Key, f => f.Value);
        }

        /// <summary>
        /// 根据Guid主键获取字段定义
        /// </summary>
        /// <param name="fieldGuid">字段定义的Guid主键</param>
        /// <returns>字段定义，不存在返回null</returns>
        public PatientBasicInfoFieldDefinition? GetFieldByGuid(Guid fieldGuid)
        {
            // Applies the same null-on-unknown-or-invalid rule as the other lookups, using the
            // Guid index.
            return _fieldGuidDictionary.TryGetValue(fieldGuid, out var field) && field.IsValid ? field : null;
        }

        /// <summary>
        /// 获取指定患者的字段值
        /// </summary>
        /// <param name="patientId">患者ID</param>
        /// <param name="patientEventId">患者事件ID</param>
        /// <param name="fieldGuid">字段定义的Guid主键</param>
        /// <returns>字段值，对象类型</returns>
        public object? GetValue(Guid patientId, Guid patientEventId, Guid fieldGuid)
        {
            // Resolving through GetFieldByGuid means an invalid definition yields null here before
            // any database access.
            var field = GetFieldByGuid(fieldGuid);
            if (field == null)
                return null;

            // A null result from the other overload can mean a missing row, a null column or a
            // field key with no matching reader arm.
            return GetValue(patientId, patientEventId, field);
        }

        /// <summary>
        /// 获取指定患者的字段值
        /// </summary>
        /// <param name="patientId">患者ID</param>
        /// <param name="patientEventId">患者事件ID</param>
        /// <param name="field">字段定义</param>
        /// <returns>字段值，对象类型</returns>
        public object? GetValue(Guid patientId, Guid patientEventId, PatientBasicInfoFieldDefinition field)
        {
            // The context lives only for this call and is disposed when the method returns; the
            // helpers materialise their values before that happens.
            using var context = _contextFactory.CreateDbContext();
            
            // Table names compare case-insensitively, while the helpers below match FieldKey
            // exactly. This overload does not check IsValid, so a definition passed in directly is
            // read even if it is marked invalid. patientEventId plays no part for the patient
            // table.
            if (string.Equals(field.TableName, "patient", StringComparison.OrdinalIgnoreCase))
            {
                return GetPatientTableValue(context, patientId, field);
            }
            else if (string.Equals(field.TableName, "patient_hospitalized", StringComparison.OrdinalIgnoreCase))
            {
                // Gives null when no row matches the patient and event pair, or when the field is
                // the duration and either date is null.
                var hospitalizedValue = GetHospitalizedTableValue(context, patientId, patientEventId, field);
                
                // 如果字段是住院时长，且值为null，则进行动态计算
                if (hospitalizedValue == null && field.FieldKey == "hospitalized_duration")
                {
                    // This path reads the same row with the same filter and also needs both dates.
                    // When the step above gave null, this one gives null too, and the result is an
                    // int? either way.
                    return CalculateHospitalizedDuration(context, patientId, patientEventId);
                }
                
                return hospitalizedValue;
            }
            
            // Any other table name, including an empty one, gives null without running a query.
            return null;
        }

        /// <summary>
        /// 获取patient表的字段值
        /// </summary>
        /// <param name="context">数据库上下文</param>
        /// <param name="patientId">患者ID</param>
        /// <param name="field">字段定义</param>
        /// <returns>字段值</returns>
        private object? GetPatientTableValue(CubeDbContext context, Guid patientId, PatientBasicInfoFieldDefinition field)
        {
            // Reads the whole patient row without change tracking, since the entity is only read
            // and the context is disposed right after.
            var patient = context.patient.AsNoTracking().FirstOrDefault(p => p.id == patientId);
            if (patient == null) return null;
            
            // The switch matches FieldKey ordinally and case-sensitively, and a key with no arm
            // falls through to null. Values come back boxed as object, in whatever CLR type the
            // entity property has.
            return field.FieldKey switch
            {
                "name" => patient.name,
                "gender" => patient.gender,
                "medical_record_number" => patient.medical_record_number,
                "age" => patient.age,
                "sid_number" => patient.sid_number,
                "birthday" => patient.birthday,
                "marital_status" => patient.marital_status,
                "sid_type" => patient.sid_type,
                "nation" => patient.nation,
                "native_place" => patient.native_place,
                "education" => patient.education,
                "occupation" => patient.occupation,
                "email" => patient.email,
                "phone_type" => patient.phone_type,
                "phone_number" => patient.phone_number,
                "weixin_id" => patient.weixin_id,
                "weixin_phone_number" => patient.weixin_phone_number,
                "contact_phone" => patient.contact_phone,
                _ => null
            };
        }

        /// <summary>
        /// 获取patient_hospitalized表的字段值
        /// </summary>
        /// <param name="context">数据库上下文</param>
        /// <param name="patientId">患者ID</param>
        /// <param name="patientEventId">患者事件ID</param>
        /// <param name="field">字段定义</param>
        /// <returns>字段值</returns>
        private object? GetHospitalizedTableValue(CubeDbContext context, Guid patientId, Guid patientEventId, PatientBasicInfoFieldDefinition field)
        {
            // Filters on both patient and event with no ordering, so if several rows share that
            // pair, which one is read is left to the database.
            var hospitalizedInfo = context.patient_hospitalized
                .AsNoTracking()
                .FirstOrDefault(h => h.patient_id == patientId && h.patient_event_id == patientEventId);
            
            // No matching row gives null for all three hospitalized fields alike.
            if (hospitalizedInfo == null) return null;
            
            // 如果是住院时长字段
            if (field.FieldKey == "hospitalized_duration")
            {
                // The duration is computed from the two dates on the row just read, not taken from
                // the hospitalized_duration column. This avoids a second query on this path.
                return CalculateHospitalizedDuration(hospitalizedInfo);
            }
            
            // 处理住院开始日期
            if (field.FieldKey == "hospitalized_start_date")
            {
                return hospitalizedInfo.hospitalized_start_date;
            }
            
            // 处理出院日期
            if (field.FieldKey == "hospitalized_end_date")
            {
                return hospitalizedInfo.hospitalized_end_date;
            }
            
            // Reached only for a patient_hospitalized definition whose FieldKey matches none of
            // the three keys above.
            return null;
        }

        /// <summary>
        /// 计算住院时长（使用指定数据库上下文）
        /// </summary>
        /// <param name="context">数据库上下文</param>
        /// <param name="patientId">患者ID</param>
        /// <param name="patientEventId">患者事件ID</param>
        /// <returns>住院时长（天数），如果无法计算则返回null</returns>
        public int? CalculateHospitalizedDuration(CubeDbContext context, Guid patientId, Guid patientEventId)
        {
            // Runs the same query as GetHospitalizedTableValue, so a caller holding its own
            // context can compute the duration for a patient and event without going through
            // GetValue.
            var hospitalizedInfo = context.patient_hospitalized
                .AsNoTracking()
                .FirstOrDefault(h => h.patient_id == patientId && h.patient_event_id == patientEventId);
            
            // No matching row gives null, the same result as a missing date.
            if (hospitalizedInfo == null) return null;
            
            var startDate = hospitalizedInfo.hospitalized_start_date;
            var endDate = hospitalizedInfo.hospitalized_end_date;
            
            // Both dates must be present: an open stay with no end date gives null, not a count up
            // to the present. A start at midnight and an end seven days later at midnight gives 7.
            if (startDate.HasValue && endDate.HasValue)
            {
                // TimeSpan.Days keeps only whole days and drops the remainder, so 1 Mar 08:00 to 3
                // Mar 07:00 gives 1, not 2. An end date earlier than the start gives a negative
                // count, and it is not clamped.
                return (endDate.Value - startDate.Value).Days;
            }
            
            return null;
        }
        
        /// <summary>
        /// 计算住院时长（使用已有的住院信息对象）
        /// </summary>
        /// <param name="hospitalizedInfo">住院信息对象</param>
        /// <returns>住院时长（天数），如果无法计算则返回null</returns>
        public int? CalculateHospitalizedDuration(patient_hospitalized hospitalizedInfo)
        {
            // A null argument gives null rather than throwing, matching the missing-row case in
            // the context-based overload.
            if (hospitalizedInfo == null) return null;
            
            var startDate = hospitalizedInfo.hospitalized_start_date;
            var endDate = hospitalizedInfo.hospitalized_end_date;
            
            if (startDate.HasValue && endDate.HasValue)
            {
                // This must stay in step with the subtraction in the context-based overload,
                // because GetValue can return either result for the same field. An end 36 hours
                // after the start gives 1, and an end two days before the start gives -2.
                return (endDate.Value - startDate.Value).Days;
            }
            
            // One or both dates missing gives null, which GetValue then passes to the re-querying
            // fallback.
            return null;
        }
    }
}
