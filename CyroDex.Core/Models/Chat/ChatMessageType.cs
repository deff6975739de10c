/*
 * Kinds of chat message content; Text is the zero value.
 */
namespace CyroDex.Core.Models.Chat;

public enum ChatMessageType
{
    Text,
    MappingSuggestion,
    IssueReport,
    ProgressUpdate,
    ValidationResult,
    ActionRequired,
    Approval
}
