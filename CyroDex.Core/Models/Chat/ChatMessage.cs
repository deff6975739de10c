/*
 * Holds one chat entry with a fresh Guid and a UTC timestamp. It defaults to Text and to the User
 * role, the zero value.
 */
using CyroDex.Core.Enums;

namespace CyroDex.Core.Models.Chat;

public class ChatMessage
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public ChatRole Role { get; set; }
    public string Content { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public ChatMessageType MessageType { get; set; } = ChatMessageType.Text;
    public object? Metadata { get; set; } // For storing structured data like mapping suggestions
}
