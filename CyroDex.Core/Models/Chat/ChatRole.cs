/*
 * Who sent a chat message; User is the zero value.
 */
namespace CyroDex.Core.Models.Chat;

public enum ChatRole
{
    User,
    Assistant,
    System
}
