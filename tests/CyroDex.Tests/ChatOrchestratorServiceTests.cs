using CyroDex.Core.Enums;
using CyroDex.Core.Models;
using CyroDex.Core.Models.Chat;
using CyroDex.Data.Providers;
using CyroDex.Data.Services;

namespace CyroDex.Tests;

[Collection("ActiveProvider")]
public class ChatOrchestratorServiceTests(AiStandInFixture standIn)
{
    /// <summary>
    /// Messages in the order the events fire; tests compare them with ConversationHistory to show
    /// each recorded message was also raised.
    /// </summary>
    private readonly List<ChatMessage> _received = [];
    private int _planUpdates;

    private ChatOrchestratorService Create()
    {
        var factory = new AiProviderFactory();
        // The analyzer and the orchestrator share one factory and the same settings, so the
        // provider the fixture activates is seen by both.
        var chat = new ChatOrchestratorService(standIn.Settings, new SchemaAnalyzerService(standIn.Settings, factory), factory);
        // Handlers are attached before any initialization, so the welcome message and the first
        // plan update are counted.
        chat.OnMessageReceived += (_, m) => _received.Add(m);
        chat.OnPlanUpdated += (_, _) => _planUpdates++;
        return chat;
    }

    private async Task<ChatOrchestratorService> StartedAsync(AiProviderType type = AiProviderType.Ollama)
    {
        // Activation comes before initialization, so the conversation starts with this provider
        // already active in the shared settings.
        await standIn.ActivateAsync(standIn.Config(type));
        var chat = Create();
        await chat.InitializeConversationAsync(TestSchemas.Source, TestSchemas.Target);
        return chat;
    }

    [Fact]
    public async Task Initialize_fills_the_plan_and_greets_with_the_counts()
    {
        // A unique file name keeps this document apart from others in the shared settings. It is
        // saved before initialization and deleted right after, yet must appear in the system
        // prompt, so its content is read while the conversation is set up.
        var doc = new AssistanceDocument { FileName = $"rules-{Guid.NewGuid():N}.txt", FileType = ".txt", Content = "Customers keep their Email." };
        await standIn.Settings.SaveAssistanceDocumentAsync(doc);
        var chat = await StartedAsync();
        await standIn.Settings.DeleteAssistanceDocumentAsync(doc.Id);

        var system = chat.ConversationHistory[0];
        Assert.Equal(ChatRole.System, system.Role);
        Assert.All(new[] { "[dbo.order_items]", "[sales.Products]", doc.FileName, doc.Content }, s => Assert.Contains(s, system.Content));

        var welcome = Assert.Single(_received);
        Assert.Same(chat.ConversationHistory[1], welcome);
        Assert.All(new[] { "generated 2 table mapping", "- 1 high confidence", "- 1 medium confidence", "**Potential Issues Detected:** 2", "- 2 warnings" },
            s => Assert.Contains(s, welcome.Content));
        Assert.Equal((2, 2, 1), (chat.CurrentPlan!.TableMappings.Count, chat.CurrentPlan.Issues.Count, _planUpdates));
    }

    [Fact]
    public async Task Sent_and_streamed_messages_are_recorded_and_raised()
    {
        // Anthropic wants the user's message first; the history begins with the assistant's welcome.
        var chat = await StartedAsync(AiProviderType.Anthropic);

        var reply = await chat.SendUserMessageAsync("What about order_items?");
        Assert.Contains("dbo.order_items in the source", reply.Content);
        var streamed = string.Concat(await chat.StreamUserMessageAsync("And the products?").ToListAsync());
        Assert.Contains("sales.Products in the target", streamed);

        // After the system and welcome messages, history alternates user text and reply; the
        // streamed pieces are recorded as one message equal to their concatenation.
        Assert.Equal(["What about order_items?", reply.Content, "And the products?", streamed], chat.ConversationHistory.Skip(2).Select(m => m.Content));
        // Only the system message is not raised: every other entry, user messages included,
        // reaches the handler in history order.
        Assert.Equal(chat.ConversationHistory.Skip(1), _received);
    }

    [Fact]
    public async Task Decisions_approve_reject_resolve_and_refine_the_plan()
    {
        var chat = await StartedAsync();
        var plan = chat.CurrentPlan!;
        var (customers, items) = (plan.TableMappings[0], plan.TableMappings[1]);

        await chat.ApplyUserDecisionAsync("approve_mapping", customers.Id);
        // The upper-case name shows decision names are matched without regard to case.
        await chat.ApplyUserDecisionAsync("REJECT_MAPPING", items.Id);
        await chat.ApplyUserDecisionAsync("resolve_issue", plan.Issues[0].Id);
        Assert.True(customers.IsApproved);
        // Rejecting removes the mapping from the plan instead of marking it.
        Assert.Equal([customers], plan.TableMappings);
        Assert.True(plan.Issues[0].IsResolved);
        // Resolving adds no history message.
        Assert.Equal(["User approved mapping: dbo.Customers -> sales.Customers", "User rejected mapping: dbo.order_items -> sales.OrderItems"],
            chat.ConversationHistory.Skip(2).Select(m => m.Content));

        await chat.ApplyUserDecisionAsync("refine_mappings", "skip FirstName");
        // The single remaining mapping keeps only Email and Id; sorting makes the check
        // independent of column order.
        Assert.Equal(["Email", "Id"], Assert.Single(plan.TableMappings).ColumnMappings.Select(c => c.SourceColumn).Order());
        // Worked count: one update from initialization plus one for each of the four decisions,
        // resolve_issue included, gives 5.
        Assert.Equal(5, _planUpdates);
    }

    [Fact]
    public async Task Reset_clears_the_conversation_and_the_plan()
    {
        var chat = await StartedAsync();
        await chat.ResetConversationAsync();

        Assert.Empty(chat.ConversationHistory);
        Assert.Null(chat.CurrentPlan);
        // Assert.Empty throws on null, so after reset the mappings come back as an empty
        // collection, not null.
        Assert.Empty(await chat.GetCurrentMappingsAsync());
    }

    [Fact]
    public async Task Without_a_provider_sent_and_streamed_replies_apologise_and_are_recorded()
    {
        // No provider is active, and Create is used without StartedAsync, so history begins with
        // the user's first message.
        await standIn.ActivateAsync(null);
        var chat = Create();

        var sent = await chat.SendUserMessageAsync("hello");
        var streamed = string.Concat(await chat.StreamUserMessageAsync("hello again").ToListAsync());

        // Only the streamed reply is checked for the apology text; the sent reply is checked by
        // being recorded in history.
        Assert.Contains("no AI provider is configured", streamed);
        Assert.Equal(["hello", sent.Content, "hello again", streamed], chat.ConversationHistory.Select(m => m.Content));
        // With no system message, every history entry, both user messages included, was raised.
        Assert.Equal(chat.ConversationHistory, _received);
    }
}
