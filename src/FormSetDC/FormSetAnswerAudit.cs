/*
 * Carries the data handed to an answer audit writer. A context says why and how a save happened,
 * and a result says whether the value changed and holds its old and new values. A record bundles
 * both with the databox, question key and question.
 */
using System;
using Bio.Models;

namespace Bio.Core.FormSetDC
{
    public sealed class FormsetAnswerAuditContext
    {
        public bool IsAutomaticSave { get; set; }

        public Guid? QueryId { get; set; }

        public string ActionType { get; set; } = string.Empty;

        public string Reason { get; set; } = string.Empty;

        /// <summary>
        /// Unlike ActionType, this defaults to a fixed non-empty label.
        /// </summary>
        public string DerivedActionType { get; set; } = "派生字段修改";

        public string? SeverityLevel { get; set; }

        public string? IpAddress { get; set; }

        public string? UserAgent { get; set; }
    }

    public sealed class FormsetAnswerSaveResult
    {
        public bool IsChanged { get; set; }

        public object? OldValue { get; set; }

        public object? NewValue { get; set; }
    }

    public sealed class FormsetAnswerAuditRecord
    {
        public FormsetDatabox DataObject { get; init; } = null!;

        public QuestionKey QuestionKey { get; init; }

        public form_question? Question { get; init; }

        public FormsetAnswerAuditContext Context { get; init; } = new();

        public FormsetAnswerSaveResult SaveResult { get; init; } = new();
    }
}
