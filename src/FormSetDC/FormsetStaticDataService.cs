/*
 * Builds in-memory lookups from the form-set list of a static data service. For each form set it
 * keeps its distinct table names and its questions, plus a map from table name to card ids. For
 * each card it keeps the tables its questions use and whether the card is repeatable.
 * PreloadAllDataAsync has to run before any lookup returns data. It fills fresh dictionaries and
 * then swaps them into the fields, and each lookup reads whichever dictionaries the fields hold at
 * that moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Bio.Core.Services;
using Bio.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Bio.Core.FormSetDC
{
    public class FormsetStaticDataService : IFormsetStaticDataService
    {
        /// <summary>
        /// Each preload creates its own scope, so scoped services resolved there, such as the
        /// CubeDbContext, are disposed when it ends.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ILogger<FormsetStaticDataService> _logger;


        /// <summary>
        /// 【数据缓存】表单集ID -> 表名列表
        /// </summary>
        private Dictionary<Guid, List<string>> _formSetToTableNamesMap { get; set; } = new();

        /// <summary>
        /// 【数据缓存】表单集ID -> (表名 -> 卡片ID集合)
        /// </summary>
        private Dictionary<Guid, Dictionary<string, HashSet<Guid>>> _formSetTableToCardIdsMap { get; set; } = new();

        /// <summary>
        /// 【数据缓存】表单集ID -> 问题列表
        /// </summary>
        private Dictionary<Guid, List<form_question>> _formsetQuestionListDict { get; set; } = new();

        /// <summary>
        /// 【数据缓存】卡片ID -> 涉及的表名集合
        /// </summary>
        private Dictionary<Guid, HashSet<string>> _cardIdToTableNamesDict = new();
        /// <summary>
        /// A card maps to true when its type equals "multiple", ignoring case; cards with no
        /// questions get no entry and are treated as not repeatable.
        /// </summary>
        private Dictionary<Guid, bool> _cardIdIsRepeatableDict = new Dictionary<Guid, bool>();


        public FormsetStaticDataService(
            IServiceScopeFactory scopeFactory,
            ILogger<FormsetStaticDataService> logger)
        {
            _scopeFactory = scopeFactory;
            _logger = logger;
        }

        #region FormsetLogic 兼容属性

        /// <summary>
        /// These expose the live dictionaries rather than copies. A reload fills new dictionaries
        /// and swaps them in, so earlier readers keep a whole, unchanging set.
        /// </summary>
        public IReadOnlyDictionary<Guid, List<string>> TablenameDict => _formSetToTableNamesMap;
        public IReadOnlyDictionary<Guid, Dictionary<string, HashSet<Guid>>> TableNameToCardIdsDict => _formSetTableToCardIdsMap;
        public IReadOnlyDictionary<Guid, List<form_question>> QuestionListDict => _formsetQuestionListDict;
        public IReadOnlyDictionary<Guid, HashSet<string>> CardIdToTableNamesDict => _cardIdToTableNamesDict;


        /// <summary>
        /// All work runs synchronously and the returned Task is already complete; failures are
        /// logged rather than thrown.
        /// </summary>
        public Task PreloadAllDataAsync(IStaticDataService staticDataService)
        {
            try
            {
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                using (var scope = _scopeFactory.CreateScope())
                {
                    var dbContext = scope.ServiceProvider.GetRequiredService<CubeDbContext>();

                    // Filling new maps keeps form sets that are no longer in the list from staying
                    // in the cache, and readers go on with the old maps until the swap below.
                    var formSetToTableNamesMap = new Dictionary<Guid, List<string>>();
                    var formSetTableToCardIdsMap = new Dictionary<Guid, Dictionary<string, HashSet<Guid>>>();
                    var formsetQuestionListDict = new Dictionary<Guid, List<form_question>>();
                    var cardIdToTableNamesDict = new Dictionary<Guid, HashSet<string>>();
                    var formSets = staticDataService.FormSetList;
                    var cardIdIsRepeatableDict = new Dictionary<Guid, bool>();
                    foreach (var formSet in formSets)
                    {
                        var tableNamesInFormSet = new List<string>();
                        var questionsInFormSet = new List<form_question>();

                        foreach (var form in formSet.form_form)
                        {
                            foreach (var card in form.form_card)
                            {
                                foreach (var question in card.form_question)
                                {
                                    // A List with a Contains check drops duplicates while keeping
                                    // the order in which table names first appear.
                                    if (!tableNamesInFormSet.Contains(question.table_name))
                                    {
                                        tableNamesInFormSet.Add(question.table_name);
                                    }
                                    // Questions are gathered in form, card and question order
                                    // across the whole form set.
                                    questionsInFormSet.Add(question);


                                    Dictionary<string, HashSet<Guid>> tableToCardIds;
                                    // The per-set table map is created only once a question is
                                    // found, so a form set without questions gets an empty list in
                                    // TablenameDict but no entry in TableNameToCardIdsDict.
                                    if (!formSetTableToCardIdsMap.TryGetValue(formSet.id, out tableToCardIds))
                                    {
                                        tableToCardIds = new Dictionary<string, HashSet<Guid>>();
                                        formSetTableToCardIdsMap[formSet.id] = tableToCardIds;
                                    }

                                    HashSet<Guid> cardIdSet;
                                    if (!tableToCardIds.TryGetValue(question.table_name, out cardIdSet))
                                    {
                                        cardIdSet = new HashSet<Guid>();
                                        tableToCardIds[question.table_name] = cardIdSet;
                                    }
                                    cardIdSet.Add(card.id);

                                    HashSet<string> tableNames;
                                    // This map is keyed by card id alone across all form sets, so
                                    // a card id seen under two sets collects the tables from both.
                                    if (!cardIdToTableNamesDict.TryGetValue(card.id, out tableNames))
                                    {
                                        tableNames = new HashSet<string>();
                                        cardIdToTableNamesDict[card.id] = tableNames;
                                    }
                                    tableNames.Add(question.table_name);

                                    // Only the first question seen for a card writes its flag;
                                    // every question of that card would give the same value, since
                                    // the value comes from the card.
                                    if (!cardIdIsRepeatableDict.ContainsKey(card.id))
                                    {
                                        cardIdIsRepeatableDict[card.id] = string.Equals(card.type, "multiple", StringComparison.OrdinalIgnoreCase);
                                    }
                                }
                            }
                        }
                        // Dictionary.Add throws on a repeated form set id, which sends control to
                        // the catch below.
                        formSetToTableNamesMap.Add(formSet.id, tableNamesInFormSet);
                        formsetQuestionListDict.Add(formSet.id, questionsInFormSet);
                    }
                    // The fields are replaced only after the whole build has finished, so an
                    // exception partway through never leaves half-filled maps in them.
                    _formSetToTableNamesMap = formSetToTableNamesMap;
                    _formSetTableToCardIdsMap = formSetTableToCardIdsMap;
                    _formsetQuestionListDict = formsetQuestionListDict;
                    _cardIdToTableNamesDict = cardIdToTableNamesDict;
                    _cardIdIsRepeatableDict = cardIdIsRepeatableDict;
                    _logger.LogWarning($"== PreloadAllDataAsync 完成，用时：{stopwatch.ElapsedMilliseconds} 毫秒");
                    return Task.CompletedTask;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "预加载表单集数据失败");
                // After a failure the lookups act as if nothing were loaded, for example
                // GetQuestionListByTableName returns empty lists.
                _formSetToTableNamesMap = new();
                _formSetTableToCardIdsMap = new();
                _formsetQuestionListDict = new();
                _cardIdToTableNamesDict = new();
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Table names are compared with == and so are case-sensitive; each call builds a new list,
        /// while the question objects in it are the cached ones.
        /// </summary>
        public List<form_question> GetQuestionListByTableName(Guid formSetID, string tableName)
        {
            if (_formsetQuestionListDict.TryGetValue(formSetID, out var questionList))
            {
                return questionList.Where(q => q.table_name == tableName).ToList();
            }
            _logger.LogWarning("未找到 FormSetID {FormSetID} 对应的问题列表。", formSetID);
            return new List<form_question>();
        }

        /// <summary>
        /// The result is keyed by question id and holds only requested ids found in the form set,
        /// so unknown ids are left out rather than reported. The card id comes from
        /// question.card_id, and IsRepeatableCard is false for cards without a flag.
        /// </summary>
        public Task<IReadOnlyDictionary<Guid, (string TableName, string? ColumnName, Guid CardId, bool IsRepeatableCard)>> GetQuestionColumnMappingsAsync(
                Guid formSetId,
                IReadOnlyCollection<Guid> questionIds,
                System.Threading.CancellationToken cancellationToken = default)
        {
            var result = new Dictionary<Guid, (string TableName, string? ColumnName, Guid CardId, bool IsRepeatableCard)>();
            // A null or empty id collection returns an empty map without reading the cache.
            if (questionIds == null || questionIds.Count == 0)
            {
                return Task.FromResult((IReadOnlyDictionary<Guid, (string, string?, Guid, bool)>)result);
            }

            if (!_formsetQuestionListDict.TryGetValue(formSetId, out var questions) || questions == null || questions.Count == 0)
            {
                return Task.FromResult((IReadOnlyDictionary<Guid, (string, string?, Guid, bool)>)result);
            }

            // The HashSet makes each membership check cheap and merges duplicate ids; if the form
            // set lists a question id twice, the later question overwrites the earlier entry.
            var idSet = new HashSet<Guid>(questionIds);
            foreach (var question in questions)
            {
                // On cancellation the loop stops and returns what it has gathered so far instead
                // of throwing.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                if (!idSet.Contains(question.id))
                {
                    continue;
                }

                var cardId = question.card_id;
                var isRepeatable = _cardIdIsRepeatableDict.TryGetValue(cardId, out var repeatable) && repeatable;

                result[question.id] = (question.table_name, question.column_name, cardId, isRepeatable);
            }

            return Task.FromResult((IReadOnlyDictionary<Guid, (string, string?, Guid, bool)>)result);
        }

        public bool IsMultipleCard(Guid cardId)
        {
            // Returns false both for unknown cards and before any preload has run.
            return _cardIdIsRepeatableDict.TryGetValue(cardId, out var isMultiple) && isMultiple;
        }

        #endregion
    }
}
