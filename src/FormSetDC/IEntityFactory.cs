/*
 * Contract for building an entity object for a named table from visit, patient, card, form set and
 * optional sub-card ids, and for adding it to a CubeDbContext.
 */
using Bio.Models;

namespace Bio.Core.FormSetDC
{
    /// <summary>
    /// 实体工厂接口，用于根据映射关系创建和操作实体
    /// </summary>
    public interface IEntityFactory
    {
        object CreateEntity(Guid patientEventID, Guid patientID, Guid cardId, string tableName, Guid formSetID, Guid? subCardID = null);
        void AddEntityToContext(object entity, CubeDbContext context);
    }
}
