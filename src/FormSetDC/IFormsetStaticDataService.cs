using Bio.Models;
using Bio.Core.Services;

namespace Bio.Core.FormSetDC
{
    /// <summary>
    /// Lookup tables shared across form sets and filled by PreloadAllDataAsync.
    /// </summary>
    public interface IFormsetStaticDataService
    {
        /// <summary>
        /// Keyed by form set id, as are the next two dictionaries; in TableNameToCardIdsDict the
        /// table name is the inner key.
        /// </summary>
        IReadOnlyDictionary<Guid, List<string>> TablenameDict { get; }
        
        /// <summary>
        /// 根据tableName快速查找对应的card_id集合
        /// Key: tableName
        /// Value: 该表名对应的所有card_id集合
        /// </summary>
        IReadOnlyDictionary<Guid, Dictionary<string, HashSet<Guid>>> TableNameToCardIdsDict { get; }
        
        /// <summary>
        /// Question lists per form set id; the lists are mutable although the dictionary is
        /// read-only.
        /// </summary>
        IReadOnlyDictionary<Guid, List<form_question>> QuestionListDict { get; }
        
        /// <summary>
        /// 根据cardId快速查找对应的tableName集合
        /// Key: cardId
        /// Value: 该cardId对应的表名HashSet（使用mapping.issubcard_ == false的MappingTableName）
        /// </summary>
        IReadOnlyDictionary<Guid, HashSet<string>> CardIdToTableNamesDict { get; }

        /// <summary>
        /// 根据当前表名获取题目列表（优先读取非动态主表）
        /// </summary>
        /// <param name="formSetID">表单集ID</param>
        /// <param name="tableName">表名</param>
        /// <returns>题目列表</returns>
        List<form_question> GetQuestionListByTableName(Guid formSetID, string tableName);
        
        /// <summary>
        /// 全局预加载所有数据（一次性加载所有FormSet的数据）
        /// </summary>
        Task PreloadAllDataAsync(IStaticDataService staticDataService);

        /// <summary>
        /// 获取题目对应的数据库列映射信息
        /// </summary>
        /// <param name="formSetId">表单集ID</param>
        /// <param name="questionIds">题目ID集合</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>字典：key=题目ID，value=(表名, 列名, 卡片ID, 是否为多实例卡片)</returns>
        Task<IReadOnlyDictionary<Guid, (string TableName, string? ColumnName, Guid CardId, bool IsRepeatableCard)>> 
            GetQuestionColumnMappingsAsync(Guid formSetId, IReadOnlyCollection<Guid> questionIds, CancellationToken cancellationToken = default);

        /// <summary>
        /// 判断指定的卡片ID是否为多实例卡片
        /// </summary>
        /// <param name="cardId">卡片ID</param>
        /// <returns>如果是多实例卡片返回true，否则返回false</returns>
        bool IsMultipleCard(Guid cardId);
    }
}
