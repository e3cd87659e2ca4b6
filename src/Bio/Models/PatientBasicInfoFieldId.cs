namespace Bio.Models;

/// <summary>
/// 患者基础信息字段唯一标识（解决国际化键问题）
/// 字段ID固定不变，字段Key可被租户自定义
/// </summary>
public enum PatientBasicInfoFieldId
{
    #region 基本信息
    /// <summary>
    /// 姓名
    /// </summary>
    Name = 1,
    
    /// <summary>
    /// 性别
    /// </summary>
    Gender = 2,
    
    /// <summary>
    /// 病历号
    /// </summary>
    MedicalRecordNumber = 3,
    
    /// <summary>
    /// 年龄
    /// </summary>
    Age = 4,
    
    /// <summary>
    /// 身份证号
    /// </summary>
    SidNumber = 5,
    
    /// <summary>
    /// 出生日期
    /// </summary>
    Birthday = 6,
    #endregion
    
    #region 扩展信息
    /// <summary>
    /// 婚姻状况
    /// </summary>
    MaritalStatus = 7,
    
    /// <summary>
    /// 证件类型
    /// </summary>
    SidType = 8,
    
    /// <summary>
    /// 民族
    /// </summary>
    Nation = 9,
    
    /// <summary>
    /// 籍贯
    /// </summary>
    NativePlace = 10,
    
    /// <summary>
    /// 教育程度
    /// </summary>
    Education = 11,
    
    /// <summary>
    /// 职业
    /// </summary>
    Occupation = 12,
    
    /// <summary>
    /// 电子邮件
    /// </summary>
    Email = 13,
    #endregion
    
    #region 通讯信息
    /// <summary>
    /// 电话类型
    /// </summary>
    PhoneType = 14,
    
    /// <summary>
    /// 电话号码
    /// </summary>
    PhoneNumber = 15,
    
    /// <summary>
    /// 微信号
    /// </summary>
    WeixinId = 16,
    
    /// <summary>
    /// 微信绑定的手机号
    /// </summary>
    WeixinPhoneNumber = 17,
    
    /// <summary>
    /// 联系人电话号码
    /// </summary>
    ContactPhone = 18,
    #endregion
    
    #region 住院信息
    /// <summary>
    /// 住院开始日期
    /// </summary>
    HospitalizedStartDate = 19,
    
    /// <summary>
    /// 住院结束日期
    /// </summary>
    HospitalizedEndDate = 20,
    
    /// <summary>
    /// 住院时长
    /// </summary>
    HospitalizedDuration = 21
    #endregion
}
