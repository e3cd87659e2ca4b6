/*
 * Checks the basic-info field service against one seeded patient. It covers the field catalogue,
 * lookups by enum id, key and Guid, and value reads for a patient and hospitalization event. The
 * rows are saved through a separate context before any lookup. Each value read goes from enum id
 * to field to Guid to value.
 */
using Bio.Models;
using Bio.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Bio.Core.Tests;

public class PatientBasicInfoFieldTests
{
    [Fact]
    public async Task Fields_are_found_by_id_key_and_guid_and_read_for_a_patient_event()
    {
        await using var host = await TestHost.CreateAsync();
        using var scope = host.Services.CreateScope();
        var fields = scope.ServiceProvider.GetRequiredService<IPatientBasicInfoFieldService>();
        var (patientId, eventId) = (Guid.NewGuid(), Guid.NewGuid());
        await using (var db = host.CreateDbContext())
        {
            db.patient.Add(new patient { id = patientId, name = "张三", gender = "男", age = 60, birthday = new DateTime(1964, 3, 1) });
            db.patient_hospitalized.Add(new patient_hospitalized
            {
                id = Guid.NewGuid(), patient_id = patientId, patient_event_id = eventId,
                hospitalized_start_date = new DateTime(2024, 3, 1, 8, 0, 0), hospitalized_end_date = new DateTime(2024, 3, 4, 9, 0, 0)
            });
            await db.SaveChangesAsync();
        }

        // The list and the dictionary are expected to hold the same 21 fields.
        Assert.Equal(21, fields.GetAllFields().Count);
        Assert.Equal(21, fields.GetFieldDictionary().Count);
        var gender = fields.GetFieldById(PatientBasicInfoFieldId.Gender)!;
        Assert.Equal(("gender", "选择"), (gender.FieldKey, gender.DataType));
        // Assert.Same requires each lookup to return the one shared field instance, not an equal
        // copy.
        Assert.Same(gender, fields.GetFieldByKey("gender"));
        Assert.Same(gender, fields.GetFieldByGuid(gender.Id));
        Assert.Null(fields.GetFieldByKey("nope"));

        object? Value(PatientBasicInfoFieldId id) => fields.GetValue(patientId, eventId, fields.GetFieldById(id)!.Id);
        Assert.Equal("张三", Value(PatientBasicInfoFieldId.Name));
        Assert.Equal(60, Value(PatientBasicInfoFieldId.Age));
        Assert.Equal(new DateTime(1964, 3, 1), Value(PatientBasicInfoFieldId.Birthday));
        Assert.Equal(new DateTime(2024, 3, 1, 8, 0, 0), Value(PatientBasicInfoFieldId.HospitalizedStartDate));
        Assert.Equal(new DateTime(2024, 3, 4, 9, 0, 0), Value(PatientBasicInfoFieldId.HospitalizedEndDate));
        // The stay runs from 2024-03-01 08:00 to 2024-03-04 09:00, which is three days and one
        // hour, and the expected duration is 3.
        Assert.Equal(3, Value(PatientBasicInfoFieldId.HospitalizedDuration));
        // An event with no hospitalization row gives null; this call passes the field itself
        // rather than its Guid.
        Assert.Null(fields.GetValue(patientId, Guid.NewGuid(), fields.GetFieldById(PatientBasicInfoFieldId.HospitalizedDuration)!));
        // An unknown field Guid also gives null instead of throwing.
        Assert.Null(fields.GetValue(patientId, eventId, Guid.NewGuid()));
    }
}
