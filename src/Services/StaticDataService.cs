/*
 * Holds reference data loaded into memory: licenses, hospitals, event types, and form sets with
 * their forms, cards, questions and linker rules. Preloading fills every list and groups rules by
 * form set. It then hands the service to the form set static data service before setting
 * IsPreloaded and raising DataChanged. Rules can be reloaded on their own, and configuration is
 * read straight through IConfiguration.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Bio.Core.FormSetDC;
using Bio.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Bio.Core.Services
{
    /// <summary>
    /// 静态数据服务（全局单例）：表单集结构、授权、医院、事件类型与联动规则的内存缓存
    /// </summary>
    public class StaticDataService : IStaticDataService
    {
        private readonly IDbContextFactory<CubeDbContext> _contextFactory;
        private readonly IFormsetStaticDataService _formsetStaticDataService;
        private readonly IConfiguration _configuration;
        private readonly ILogger<StaticDataService> _logger;

        public StaticDataService(
            IDbContextFactory<CubeDbContext> contextFactory,
            IFormsetStaticDataService formsetStaticDataService,
            IConfiguration configuration,
            ILogger<StaticDataService> logger)
        {
            _contextFactory = contextFactory;
            _formsetStaticDataService = formsetStaticDataService;
            _configuration = configuration;
            _logger = logger;
        }

        /// <summary>
        /// A free-form thread-safe key/value store. UpdateData writes to it and notifies
        /// subscribers.
        /// </summary>
        public ConcurrentDictionary<string, object> SharedData { get; } = new();
        /// <summary>
        /// Lists are replaced by assigning new objects rather than being changed in place, so a
        /// reader holding an old reference keeps the list it had.
        /// </summary>
        public IReadOnlyList<sys_license> LicenseList { get; private set; } = Array.Empty<sys_license>();
        public IReadOnlyList<sys_hospital> HospitalList { get; private set; } = Array.Empty<sys_hospital>();
        public IReadOnlyList<form_form_set> FormSetList { get; private set; } = Array.Empty<form_form_set>();
        public IReadOnlyList<event_type_definition> EventTypesList { get; private set; } = Array.Empty<event_type_definition>();
        public IReadOnlyDictionary<Guid, List<form_linker_rule>> LinkerRules { get; private set; } = new Dictionary<Guid, List<form_linker_rule>>();
        public bool IsPreloaded { get; private set; }

        public event Action? DataChanged;

        public async Task PreloadAllDataAsync()
        {
            await using (var context = await _contextFactory.CreateDbContextAsync())
            {
                LicenseList = await context.sys_license.AsNoTracking().ToListAsync();
                HospitalList = await context.sys_hospital.AsNoTracking().ToListAsync();
                EventTypesList = await context.event_type_definition.AsNoTracking().ToListAsync();
                // 同一上下文跟踪加载，表单、卡片、题目与规则在各导航中是同一实例
                FormSetList = await context.form_form_set
                    .Include(fs => fs.form_form).ThenInclude(f => f.form_card).ThenInclude(c => c.form_question)
                    .Include(fs => fs.form_card)
                    .Include(fs => fs.form_question)
                    .Include(fs => fs.form_linker_rule)
                    .AsSplitQuery()
                    .ToListAsync();
            }
            // Rules are taken from the tracked form set graph, so LinkerRules holds the same rule
            // instances the form sets do.
            LinkerRules = GroupRules(FormSetList.SelectMany(fs => fs.form_linker_rule));
            // Receives this service so it can read the lists just assigned. It runs before
            // IsPreloaded becomes true.
            await _formsetStaticDataService.PreloadAllDataAsync(this);
            IsPreloaded = true;
            _logger.LogInformation("静态数据预加载完成：{FormSetCount} 个表单集，{HospitalCount} 家医院", FormSetList.Count, HospitalList.Count);
            // Handlers run synchronously on the caller's thread, and an exception in a handler
            // reaches the caller.
            DataChanged?.Invoke();
        }

        public async Task RefreshRuleAsync()
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Reloaded rules are new untracked objects. After a refresh, LinkerRules no longer
            // shares instances with the rules under FormSetList, which keep their preload-time
            // state.
            LinkerRules = GroupRules(await context.form_linker_rule.AsNoTracking().ToListAsync());
            DataChanged?.Invoke();
        }

        public void UpdateData(string key, object value)
        {
            SharedData[key] = value;
            DataChanged?.Invoke();
        }

        public JsonNode GetConfigSection(string sectionPath)
            => ToJsonNode(_configuration.GetSection(sectionPath))!;

        /// <summary>
        /// A missing key reads as an empty string rather than null.
        /// </summary>
        public string GetConfigValue(string keyPath)
            => _configuration[keyPath] ?? string.Empty;

        /// <summary>
        /// 按表单集分组，组内按 priority 升序
        /// </summary>
        private static Dictionary<Guid, List<form_linker_rule>> GroupRules(IEnumerable<form_linker_rule> rules)
            => rules.GroupBy(r => r.formset_id)
                .ToDictionary(g => g.Key, g => g.OrderBy(r => r.priority ?? 0).ToList());

        /// <summary>
        /// Leaves become JSON string values, so numbers and booleans from configuration arrive as
        /// strings. Array sections become objects keyed "0", "1" and so on.
        /// </summary>
        private static JsonNode? ToJsonNode(IConfigurationSection section)
        {
            var children = section.GetChildren().ToList();
            if (children.Count == 0)
                return section.Value == null ? null : JsonValue.Create(section.Value);
            var node = new JsonObject();
            foreach (var child in children)
                node[child.Key] = ToJsonNode(child);
            return node;
        }
    }
}
