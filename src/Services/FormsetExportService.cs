/*
 * Exports one patient event's rows as JSON, one entry per wide table. It reads the event's form
 * set id, takes that set's table names from the form set static data, and serializes the event's
 * rows from each table that exists. Tables that are missing or hold no rows for the event are left
 * out. The character count adds up the lengths of the JSON strings.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using Bio.Core.FormSetDC;
using Bio.Core.FormSetDC.V2.Internal;
using Bio.Models;
using Microsoft.EntityFrameworkCore;

namespace Bio.Core.Services
{
    /// <summary>
    /// 表单集数据导出服务：访视所属表单集的各宽表中该访视的行，按表名转为Json
    /// </summary>
    public class FormsetExportService : IFormsetExportService
    {
        private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private readonly IDbContextFactory<CubeDbContext> _contextFactory;
        private readonly IFormsetStaticDataService _formsetStaticDataService;
        private readonly ITargetDataService _targetDataService;

        public FormsetExportService(
            IDbContextFactory<CubeDbContext> contextFactory,
            IFormsetStaticDataService formsetStaticDataService,
            ITargetDataService targetDataService)
        {
            _contextFactory = contextFactory;
            _formsetStaticDataService = formsetStaticDataService;
            _targetDataService = targetDataService;
        }

        public async Task<FormsetExportResult> ExportFormsetDataAsync(Guid patientEventId, CancellationToken cancellationToken = default)
        {
            Guid? formSetId;
            // The context is disposed before the table loop, because only the form set id is read
            // from it.
            await using (var context = await _contextFactory.CreateDbContextAsync(cancellationToken))
            {
                formSetId = await context.patient_event.Where(e => e.id == patientEventId).Select(e => e.form_set_id).FirstOrDefaultAsync(cancellationToken);
            }

            var result = new FormsetExportResult();
            // An unknown event, an event with no form set, or a form set with no cached table list
            // each return an empty result rather than an error.
            if (formSetId == null || !_formsetStaticDataService.TablenameDict.TryGetValue(formSetId.Value, out var tableNames))
                return result;

            foreach (var tableName in tableNames)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!await _targetDataService.TableExistsAsync(tableName)) continue;
                var rows = await _targetDataService.QueryByPatientEventIdAsync(tableName, patientEventId);
                if (rows.Count == 0) continue;
                var json = JsonSerializer.Serialize(rows, JsonOptions);
                result.TableJsonData[tableName] = json;
                result.TotalCharacterCount += json.Length;
            }
            return result;
        }
    }
}
