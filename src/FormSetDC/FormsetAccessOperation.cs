/*
 * Names the operations on a formset, from initialization through event approval or rejection.
 */
namespace Bio.Core.FormSetDC;

public enum FormsetAccessOperation
{
    Initialize,
    SaveAnswer,
    AddRecord,
    DeleteRecord,
    ChangeRecordTime,
    ApplyRules,
    DeleteEventData,
    SubmitEvent,
    ApproveEvent,
    RejectEvent
}
