using CyroDex.Core.Enums;
using CyroDex.Core.Models;
using CyroDex.Core.Models.Chat;
using CyroDex.Data.Providers;

namespace CyroDex.Tests;

[Collection("ActiveProvider")]
public class AiProviderTests(AiStandInFixture standIn)
{
    /// <summary>
    /// One theory case per enum member, so a new provider type is run through every test below
    /// without any change here.
    /// </summary>
    public static TheoryData<AiProviderType> Types => new(Enum.GetValues<AiProviderType>());

    /// <summary>
    /// Static and never modified by the tests, so all theories reuse the same three messages in
    /// system, assistant, user order.
    /// </summary>
    private static readonly List<ChatMessage> Conversation =
    [
        new() { Role = ChatRole.System, Content = "=== SOURCE DATABASE: shop ===\n[dbo.Customers]\n  - Id: int\n" },
        new() { Role = ChatRole.Assistant, Content = "Ask me about the schema." },
        new() { Role = ChatRole.User, Content = "What is kept in customers?" }
    ];

    [Theory, MemberData(nameof(Types))]
    public async Task Sends_a_message_list_and_a_system_plus_user_pair(AiProviderType type)
    {
        var config = standIn.Config(type);
        var provider = new AiProviderFactory().GetProvider(config);

        // The table name is only in the system message, so the reply shows it arrived.
        Assert.Contains("dbo.Customers in the source", await provider.SendMessageAsync(config, Conversation));
        // The overload with a separate system prompt and user prompt; the reply must carry the
        // JSON fragment exactly, quotes and all, as the assertion compares text.
        var terms = await provider.SendMessageAsync(config, "Answer with \"expandedTerms\".", "User's migration description:\ninvoices\nExtract the key concepts.");
        Assert.Contains("\"expandedTerms\":[\"invoice\",\"invoices\"]", terms);
    }

    [Theory, MemberData(nameof(Types))]
    public async Task Streams_the_reply_in_order_and_stops_on_the_token(AiProviderType type)
    {
        var config = standIn.Config(type);
        var provider = new AiProviderFactory().GetProvider(config);

        // Joined pieces must equal the non-streamed reply to the same conversation, and more than
        // three pieces shows the reply really arrives split.
        var pieces = await provider.StreamMessageAsync(config, Conversation).ToListAsync();
        Assert.True(pieces.Count > 3);
        Assert.Equal(await provider.SendMessageAsync(config, Conversation), string.Concat(pieces));

        using var cts = new CancellationTokenSource();
        var seen = 0;
        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException; seen equal to 1
        // means the stream checks the token before yielding a second piece.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(async () =>
        {
            await foreach (var _ in provider.StreamMessageAsync(config, Conversation, cts.Token))
            {
                seen++;
                cts.Cancel();
            }
        });
        Assert.Equal(1, seen);
    }

    [Theory, MemberData(nameof(Types))]
    public async Task Key_check_accepts_a_key_and_answers_false_on_a_refusal(AiProviderType type)
    {
        var config = standIn.Config(type);
        var provider = new AiProviderFactory().GetProvider(config);
        Assert.True(await provider.ValidateApiKeyAsync(config));

        // Ollama takes no key, so its refusal is a server that does not answer.
        var refused = type == AiProviderType.Ollama
            ? new AiProviderConfig { ProviderType = type, Endpoint = "http://127.0.0.1:1" }
            : standIn.Config(type, key: "");
        // Both kinds of refusal must come back as false, not as an exception.
        Assert.False(await provider.ValidateApiKeyAsync(refused));
        if (type != AiProviderType.Ollama)
        {
            // The API's error JSON gives the exception its message.
            var error = await Assert.ThrowsAsync<HttpRequestException>(() => provider.SendMessageAsync(refused, Conversation));
            Assert.Contains("key", error.Message);
            // No brace in the message means the raw JSON body does not reach the exception text.
            Assert.DoesNotContain("{", error.Message);
        }
    }
}
