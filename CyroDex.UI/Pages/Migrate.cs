/*
 * Lets a user plan and run a database migration by chatting with an AI, served as a Blazor page at
 * /migrate. On init it loads saved uploaded documents and connections and subscribes to the chat
 * orchestrator's events. StartAnalysis then fetches both schemas, can narrow them by asking the AI
 * provider for synonyms and relevant table names, and hands the result to the orchestrator to open
 * the conversation. After that, SendMessage streams replies, and the orchestrator's events push
 * messages and plan changes back in through InvokeAsync. The orchestrator's CurrentPlan drives an
 * action panel that previews a script, approves mappings, and validates and then executes the
 * migration with progress and cancellation through _migrationCts; Dispose detaches the event
 * handlers.
 */
using System.Text;
using CyroDex.Core.Models;
using CyroDex.Core.Models.Chat;
using CyroDex.Core.Models.Mapping;
using CyroDex.Core.Models.Migration;
using CyroDex.Core.Models.Schema;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using CyroDex.Core.Interfaces;
using CyroDex.Data.Providers;
using CyroDex.Data.Services;

namespace CyroDex.UI.Pages;

/// <summary>
/// The route attribute makes this component a page. IDisposable lets the framework call Dispose
/// when the page is torn down, which removes the handlers attached to the orchestrator's events in
/// OnInitializedAsync.
/// </summary>
[Route("/migrate")]
public class Migrate : ComponentBase, IDisposable
{
    /// <summary>
    /// Injected properties are assigned by the framework before OnInitializedAsync runs, so the
    /// null-forgiving initializers only quiet the compiler. This factory turns the active
    /// AiProviderConfig into the provider used for the two one-shot prompts that narrow the
    /// schemas.
    /// </summary>
    [Inject] private AiProviderFactory AiProviderFactory { get; set; } = null!;
    /// <summary>
    /// Picks the service that reads a schema for a given DatabaseConnection, once for the source
    /// and once for the target, in StartAnalysis.
    /// </summary>
    [Inject] private DatabaseConnectionFactory ConnectionFactory { get; set; } = null!;
    /// <summary>
    /// Generates the preview script, validates the plan, and runs the migration, always against
    /// ChatOrchestrator.CurrentPlan.
    /// </summary>
    [Inject] private IMigrationService MigrationService { get; set; } = null!;
    /// <summary>
    /// Owns the conversation history and CurrentPlan. The page reads CurrentPlan on every render
    /// and listens to its message and plan events.
    /// </summary>
    [Inject] private IChatOrchestratorService ChatOrchestrator { get; set; } = null!;
    /// <summary>
    /// Persists assistance documents and saved connections, and supplies the active AI provider
    /// configuration that StartAnalysis requires.
    /// </summary>
    [Inject] private ISettingsService SettingsService { get; set; } = null!;

    /// <summary>
    /// The list shown in the chat. StartAnalysis replaces it wholesale with the orchestrator's
    /// non-system history, and events, errors and status notes append to it. Only
    /// OnChatMessageReceived filters duplicates by Id.
    /// </summary>
    private List<ChatMessage> Messages { get; set; } = new();
    /// <summary>
    /// Bound to the chat textarea on every input event, so the Send button's disabled check sees
    /// the text as it is typed.
    /// </summary>
    private string UserInput { get; set; } = "";
    /// <summary>
    /// Free text from the welcome textarea. When it is blank or whitespace, StartAnalysis skips
    /// both AI prompts and analyzes the full schemas.
    /// </summary>
    private string MigrationContext { get; set; } = "";
    /// <summary>
    /// Progress text shown under the thinking dots while StartAnalysis is fetching schemas and
    /// choosing tables.
    /// </summary>
    private string SelectionStatusMessage { get; set; } = "";
    /// <summary>
    /// While true, the chat textarea and Send button are disabled and a thinking bubble follows the
    /// last message.
    /// </summary>
    private bool IsAiThinking { get; set; }
    /// <summary>
    /// While true, the welcome section shows status instead of the Analyze button, so a second
    /// analysis cannot be started mid-run.
    /// </summary>
    private bool IsSelectingTables { get; set; }
    /// <summary>
    /// Filled by the element-reference capture on the message list at each render.
    /// </summary>
    private ElementReference chatContainer;
    /// <summary>
    /// Created fresh by each ExecuteMigration run. CancelMigration signals it, and Dispose disposes
    /// the most recent one.
    /// </summary>
    private CancellationTokenSource? _migrationCts;

    /// <summary>
    /// In-memory mirror of the persisted documents: loaded on init, appended after each save and
    /// pruned after each delete.
    /// </summary>
    private List<AssistanceDocument> UploadedDocuments { get; set; } = new();
    /// <summary>
    /// Replaced by every progress report, and reset to a new instance when a run starts so the
    /// overlay does not show a previous run's numbers.
    /// </summary>
    private MigrationProgress CurrentProgress { get; set; } = new();
    private bool ShowDocumentsPanel { get; set; } = false;
    /// <summary>
    /// While true, the progress overlay is rendered and the Preview, Approve All and Execute
    /// buttons are disabled.
    /// </summary>
    private bool MigrationInProgress { get; set; } = false;
    /// <summary>
    /// Read at upload time and stamped on every file in that batch. Changing it later does not
    /// alter documents already uploaded.
    /// </summary>
    private DocumentType SelectedDocumentType { get; set; } = DocumentType.SchemaDocumentation;
    /// <summary>
    /// Any non-empty value keeps the welcome section on screen, even after messages exist, so the
    /// user can fix the problem and click Analyze again.
    /// </summary>
    private string? ErrorMessage { get; set; }

    /// <summary>
    /// Taken from saved settings: the first connection marked IsSource and the first one not
    /// marked. Either one stays null if none qualifies.
    /// </summary>
    private DatabaseConnection? SourceConnection { get; set; }
    private DatabaseConnection? TargetConnection { get; set; }
    /// <summary>
    /// Full schemas from the last StartAnalysis. They feed the summary cards and the table-name
    /// lists sent to the AI.
    /// </summary>
    private DatabaseSchema? SourceSchema { get; set; }
    private DatabaseSchema? TargetSchema { get; set; }
    /// <summary>
    /// The schemas actually handed to the orchestrator. Each may be the same instance as its full
    /// schema when no filtering applied to that side.
    /// </summary>
    private DatabaseSchema? FilteredSourceSchema { get; set; }
    private DatabaseSchema? FilteredTargetSchema { get; set; }

    /// <summary>
    /// Builds the page by hand with RenderTreeBuilder. Each sequence number is tied to a fixed
    /// place in this code so the diff can match frames between renders; numbers inside foreach
    /// loops repeat on every item. Every OpenElement or OpenComponent must be matched by a Close
    /// call, or the whole tree below it is nested wrongly.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The outermost container stays open until after the progress overlay, so the overlay and
        // the style block's sibling markup are emitted inside or after it in that order.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "migrate-container");

        // Header with documentation toggle
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "migrate-header");
        builder.AddMarkupContent(4, "<div><h2>Migration Workspace</h2>\n<p class=\"page-description\">Chat with AI to plan and execute your database migration.</p></div>");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "header-actions");
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "class", "btn btn-secondary");
        // Clicking flips ShowDocumentsPanel. Because EventCallback re-renders the component
        // afterwards, the count in the label reflects uploads and removals at once.
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDocumentsPanel));
        builder.AddMarkupContent(10, "📄 Documentation (");
        builder.AddContent(11, UploadedDocuments.Count);
        builder.AddMarkupContent(12, ")");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(14, "div");
        // The extra "with-docs" class adds a second 350px grid column in PageStyles, making room
        // for the documents panel beside the chat.
        builder.AddAttribute(15, "class", "workspace-grid " + (ShowDocumentsPanel ? "with-docs" : ""));

        // Chat panel
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "chat-panel");

        // Schema summary
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "schema-summary");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "schema-card source");
        builder.AddMarkupContent(22, "<h4>📤 Source</h4>");
        // Counts appear only after a successful StartAnalysis, because SourceSchema is set there
        // and nowhere else.
        if (SourceSchema != null)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "schema-stats");
            builder.OpenElement(25, "span");
            builder.AddContent(26, SourceSchema.TotalTableCount);
            builder.AddContent(27, " tables");
            builder.CloseElement();
            builder.OpenElement(29, "span");
            // N0 adds group separators and no decimals in the current culture, for example 1234567
            // becomes "1,234,567" under en-US.
            builder.AddContent(30, SourceSchema.TotalRowCount.ToString("N0"));
            builder.AddContent(31, " rows");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(32, "<span class=\"not-connected\">Not connected</span>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(34, "<div class=\"schema-arrow\">→</div>");
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "schema-card destination");
        builder.AddMarkupContent(37, "<h4>📥 Destination</h4>");
        // The destination card shows only a table count, not rows.
        if (TargetSchema != null)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "schema-stats");
            builder.OpenElement(40, "span");
            builder.AddContent(41, TargetSchema.TotalTableCount);
            builder.AddContent(42, " tables");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(43, "<span class=\"not-connected\">Not connected</span>");
        }
        builder.CloseElement();
        builder.CloseElement();

        // Chat messages
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "chat-messages");
        // Re-captured on every render, because the element behind the reference can change when
        // this block is re-created.
        builder.AddElementReferenceCapture(47, value => chatContainer = value);
        // A failed analysis keeps the welcome section, so its error and the Analyze button stay for a retry.
        if (!Messages.Any() || !string.IsNullOrEmpty(ErrorMessage))
        {
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "welcome-message");
            builder.AddMarkupContent(50, "<h3>Ready to begin your migration?</h3>\n");
            builder.AddMarkupContent(51, "<p>Describe what data you want to migrate. This helps the AI focus on relevant tables and reduces API usage.</p>\n");

            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "migration-context-input");
            builder.OpenElement(54, "textarea");
            builder.AddAttribute(55, "placeholder", "Examples:\n• I want to migrate customer orders and their related products\n• Migrate all user accounts and their preferences\n• Move inventory data including warehouses and stock levels\n• Just analyze all tables (leave blank)");
            builder.AddAttribute(56, "rows", "4");
            // The value attribute is filled from MigrationContext and the oninput binder writes
            // back, a hand-written form of two-way binding. SetUpdatesAttributeName tells the
            // renderer that this event updates "value", so a re-render does not overwrite what the
            // user is typing.
            builder.AddAttribute(57, "value", BindConverter.FormatValue(MigrationContext));
            builder.AddAttribute(58, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => MigrationContext = value, MigrationContext));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(60, "<div class=\"context-hint\"><span class=\"hint-icon\">💡</span>\n<span>Be specific about the data domain to reduce token usage and improve accuracy.</span></div>");
            builder.CloseElement();

            if (!string.IsNullOrEmpty(ErrorMessage))
            {
                builder.OpenElement(61, "div");
                builder.AddAttribute(62, "class", "error-message");
                builder.AddContent(63, ErrorMessage);
                builder.CloseElement();
            }

            // The status block and the Analyze button are alternatives, so the button is gone for
            // the whole time StartAnalysis is fetching and filtering.
            if (IsSelectingTables)
            {
                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "class", "table-selection-status");
                builder.AddMarkupContent(66, "<div class=\"thinking-indicator\"><span></span><span></span><span></span></div>\n");
                builder.OpenElement(67, "p");
                builder.AddContent(68, SelectionStatusMessage);
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(69, "button");
                builder.AddAttribute(70, "class", "btn btn-primary");
                builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartAnalysis));
                builder.AddMarkupContent(72, "🔍 Analyze Schemas & Begin");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            // Each message's role becomes a lower-case CSS class, for example ChatRole.User gives
            // "chat-message user", which PageStyles aligns to the right.
            foreach (var message in Messages)
            {
                var isUser = message.Role == ChatRole.User;

                builder.OpenElement(73, "div");
                builder.AddAttribute(74, "class", "chat-message " + message.Role.ToString().ToLower());
                builder.OpenElement(75, "div");
                builder.AddAttribute(76, "class", "message-avatar");
                builder.AddContent(77, isUser ? "👤" : "🤖");
                builder.CloseElement();
                builder.OpenElement(79, "div");
                builder.AddAttribute(80, "class", "message-content");
                builder.OpenElement(81, "div");
                builder.AddAttribute(82, "class", "message-header");
                builder.OpenElement(83, "span");
                builder.AddAttribute(84, "class", "message-role");
                builder.AddContent(85, isUser ? "You" : "CyroDex AI");
                builder.CloseElement();
                builder.OpenElement(87, "span");
                builder.AddAttribute(88, "class", "message-time");
                // The "h:mm tt" format gives, for example, "2:05 PM". The text comes from whatever
                // Timestamp each ChatMessage carries.
                builder.AddContent(89, message.Timestamp.ToString("h:mm tt"));
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(91, "div");
                builder.AddAttribute(92, "class", "message-text");
                // AddContent writes the text HTML-encoded, so markdown fences or bold markers in
                // assistant text appear as literal characters. The pre-wrap style in PageStyles
                // keeps the line breaks.
                builder.AddContent(93, message.Content);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // The thinking bubble is drawn after the messages, so it sits under the latest one
            // while a reply is pending.
            if (IsAiThinking)
            {
                builder.AddMarkupContent(94, "<div class=\"chat-message assistant thinking\"><div class=\"message-avatar\">🤖</div>\n<div class=\"message-content\"><div class=\"thinking-indicator\"><span></span><span></span><span></span></div></div></div>");
            }
        }
        builder.CloseElement();

        // Migration action panel
        var plan = ChatOrchestrator.CurrentPlan;
        if (plan?.TableMappings?.Any() == true)
        {
            // For example, 3 approved of 5 shows "3/5 approved"; when every mapping is approved,
            // the fixed "All approved" badge shows instead.
            var approvedCount = plan.TableMappings.Count(m => m.IsApproved);
            var totalCount = plan.TableMappings.Count;

            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "migration-action-panel");
            builder.OpenElement(97, "div");
            builder.AddAttribute(98, "class", "mapping-summary");
            builder.OpenElement(99, "span");
            builder.AddAttribute(100, "class", "mapping-count");
            builder.AddMarkupContent(101, "📋 ");
            builder.AddContent(102, totalCount);
            builder.AddMarkupContent(103, " table mapping(s)");
            builder.CloseElement();
            if (approvedCount < totalCount)
            {
                builder.OpenElement(104, "span");
                builder.AddAttribute(105, "class", "approval-status pending");
                builder.AddContent(106, approvedCount);
                builder.AddContent(107, "/");
                builder.AddContent(108, totalCount);
                builder.AddContent(109, " approved");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(110, "<span class=\"approval-status approved\">All approved ✓</span>");
            }
            builder.CloseElement();

            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "action-buttons");
            builder.OpenElement(114, "button");
            builder.AddAttribute(115, "class", "btn btn-secondary");
            builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviewMigrationScript));
            // All three actions are disabled while a run is in progress. The overlay covers them
            // as well.
            builder.AddAttribute(117, "disabled", MigrationInProgress);
            builder.AddMarkupContent(118, "📝 Preview Script");
            builder.CloseElement();
            builder.OpenElement(120, "button");
            builder.AddAttribute(121, "class", "btn btn-secondary");
            builder.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApproveAllMappings));
            // Approve All is also disabled when nothing is left to approve, so it cannot post a
            // redundant approval message.
            builder.AddAttribute(123, "disabled", MigrationInProgress || approvedCount == totalCount);
            builder.AddMarkupContent(124, "✓ Approve All");
            builder.CloseElement();
            builder.OpenElement(126, "button");
            builder.AddAttribute(127, "class", "btn btn-primary btn-execute");
            builder.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExecuteMigration));
            builder.AddAttribute(129, "disabled", MigrationInProgress);
            builder.AddMarkupContent(130, "🚀 Execute Migration");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Chat input
        builder.OpenElement(131, "div");
        builder.AddAttribute(132, "class", "chat-input-area");
        builder.OpenElement(133, "textarea");
        // HandleKeyDown sends on Enter, and the oninput binder keeps UserInput current, so the
        // handler reads the text typed so far.
        builder.AddAttribute(134, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
        builder.AddAttribute(135, "placeholder", "Ask questions, provide instructions, or describe how you want data mapped...");
        builder.AddAttribute(136, "rows", "2");
        builder.AddAttribute(137, "disabled", IsAiThinking);
        builder.AddAttribute(138, "value", BindConverter.FormatValue(UserInput));
        builder.AddAttribute(139, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => UserInput = value, UserInput));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(141, "button");
        builder.AddAttribute(142, "class", "btn btn-primary send-btn");
        builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendMessage));
        // Send needs non-whitespace input, matching the early return at the top of SendMessage.
        builder.AddAttribute(144, "disabled", IsAiThinking || string.IsNullOrWhiteSpace(UserInput));
        builder.AddMarkupContent(145, "➤");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // Documents panel
        if (ShowDocumentsPanel)
        {
            // The panel is removed from the tree when hidden, so its select and InputFile are
            // rebuilt the next time it opens.
            builder.OpenElement(146, "div");
            builder.AddAttribute(147, "class", "documents-panel");
            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "class", "panel-header");
            builder.AddMarkupContent(150, "<h3>📄 Assistance Documentation</h3>\n");
            builder.OpenElement(151, "button");
            builder.AddAttribute(152, "class", "btn-close");
            builder.AddAttribute(153, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDocumentsPanel));
            builder.AddMarkupContent(154, "×");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(156, "<p class=\"panel-description\">\n    Upload schema documentation, user guides, data dictionaries, or any documents that help explain your source database.\n</p>\n");

            builder.OpenElement(157, "div");
            builder.AddAttribute(158, "class", "upload-area");
            // Preventing the default action of dragover is what lets the browser treat this area
            // as a drop target at all.
            builder.AddEventPreventDefaultAttribute(159, "ondragover", true);
            builder.AddAttribute(160, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, HandleFileDrop));
            builder.OpenComponent<InputFile>(161);
            // OnChange hands the chosen files to HandleFileUpload. The multiple and accept
            // parameters are passed through to the file input element.
            builder.AddComponentParameter(162, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, HandleFileUpload));
            builder.AddComponentParameter(163, "multiple", true);
            // The accept list only filters the browser's picker. HandleFileUpload checks the
            // extension again before reading any content.
            builder.AddComponentParameter(164, "accept", ".pdf,.doc,.docx,.txt,.md,.csv,.xlsx");
            builder.CloseComponent();
            builder.AddMarkupContent(166, "<div class=\"upload-content\"><span class=\"upload-icon\">📁</span>\n<p>Drag files here or click to browse</p>\n<small>PDF, Word, Text, Markdown, CSV, Excel</small></div>");
            builder.CloseElement();

            builder.OpenElement(168, "div");
            builder.AddAttribute(169, "class", "document-type-selector");
            builder.AddMarkupContent(170, "<label>Document Type:</label>\n");
            builder.OpenElement(171, "select");
            builder.AddAttribute(172, "class", "form-control");
            // Both the select value and each option value render as the enum member name, so the
            // binder can parse the chosen option back into a DocumentType.
            builder.AddAttribute(173, "value", BindConverter.FormatValue(SelectedDocumentType));
            builder.AddAttribute(174, "onchange", EventCallback.Factory.CreateBinder<DocumentType>(this, value => SelectedDocumentType = value, SelectedDocumentType));
            builder.SetUpdatesAttributeName("value");
            // One option per DocumentType member, in enum order, with the label from
            // FormatDocType.
            foreach (var type in Enum.GetValues<DocumentType>())
            {
                builder.OpenElement(175, "option");
                builder.AddAttribute(176, "value", type);
                builder.AddContent(177, FormatDocType(type));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            if (UploadedDocuments.Any())
            {
                builder.OpenElement(178, "div");
                builder.AddAttribute(179, "class", "documents-list");
                builder.AddMarkupContent(180, "<h4>Uploaded Documents</h4>");
                foreach (var doc in UploadedDocuments)
                {
                    builder.OpenElement(181, "div");
                    builder.AddAttribute(182, "class", "document-item");
                    builder.OpenElement(183, "div");
                    builder.AddAttribute(184, "class", "doc-icon");
                    builder.AddContent(185, GetDocIcon(doc.FileType));
                    builder.CloseElement();
                    builder.OpenElement(187, "div");
                    builder.AddAttribute(188, "class", "doc-info");
                    builder.OpenElement(189, "span");
                    builder.AddAttribute(190, "class", "doc-name");
                    builder.AddContent(191, doc.FileName);
                    builder.CloseElement();
                    builder.OpenElement(193, "span");
                    builder.AddAttribute(194, "class", "doc-meta");
                    builder.AddContent(195, FormatDocType(doc.DocumentType));
                    builder.AddMarkupContent(196, " • ");
                    builder.AddContent(197, FormatFileSize(doc.FileSizeBytes));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(199, "button");
                    builder.AddAttribute(200, "class", "btn-remove");
                    // The loop variable is fresh on each iteration, so every remove button's
                    // lambda deletes its own document's Id.
                    builder.AddAttribute(201, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveDocument(doc.Id)));
                    // The trailing U+FE0F variation selector asks for the emoji form of the
                    // wastebasket glyph.
                    builder.AddMarkupContent(202, "🗑\uFE0F");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();

        // Migration progress overlay
        if (MigrationInProgress)
        {
            builder.OpenElement(203, "div");
            builder.AddAttribute(204, "class", "migration-progress-overlay");
            builder.OpenElement(205, "div");
            builder.AddAttribute(206, "class", "progress-card");
            builder.AddMarkupContent(207, "<h3>Migration in Progress</h3>\n");
            builder.OpenElement(208, "div");
            builder.AddAttribute(209, "class", "progress-bar");
            builder.OpenElement(210, "div");
            builder.AddAttribute(211, "class", "progress-fill");
            // The bar width is taken straight from OverallPercentage, so the service's progress
            // reports set how full it looks.
            builder.AddAttribute(212, "style", $"width: {CurrentProgress.OverallPercentage}%");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(214, "div");
            builder.AddAttribute(215, "class", "progress-stats");
            builder.OpenElement(216, "span");
            builder.AddContent(217, CurrentProgress.CurrentTable);
            builder.CloseElement();
            builder.OpenElement(219, "span");
            builder.AddContent(220, CurrentProgress.TotalRowsProcessed.ToString("N0"));
            builder.AddContent(221, " / ");
            builder.AddContent(222, CurrentProgress.TotalRows.ToString("N0"));
            builder.AddContent(223, " rows");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(225, "button");
            builder.AddAttribute(226, "class", "btn btn-secondary");
            // Cancel only signals the token. The overlay stays until the run ends, as
            // CancelMigration explains.
            builder.AddAttribute(227, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelMigration));
            builder.AddContent(228, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();

        // The style block is emitted as raw markup at the end of every render, so the page carries
        // its own CSS without a separate stylesheet.
        builder.AddMarkupContent(230, PageStyles);
    }

    /// <summary>
    /// Runs once before the first interactive render. Documents load first and the handlers are
    /// attached before the connections are awaited, so orchestrator events raised during that wait
    /// still reach the page.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Load uploaded documents from persistence
        UploadedDocuments = await SettingsService.GetAssistanceDocumentsAsync();

        // Subscribe to chat events
        ChatOrchestrator.OnMessageReceived += OnChatMessageReceived;
        ChatOrchestrator.OnPlanUpdated += OnPlanUpdated;

        // Load saved connections
        var connections = await SettingsService.GetSavedConnectionsAsync();
        // Only the first match on each side is used. Any further saved connections of the same
        // kind are ignored on this page.
        SourceConnection = connections.FirstOrDefault(c => c.IsSource);
        TargetConnection = connections.FirstOrDefault(c => !c.IsSource);
    }

    /// <summary>
    /// The event can arrive off the renderer's synchronization context, so the list change and
    /// StateHasChanged are marshalled through InvokeAsync. The Id check drops a message that is
    /// already in the list, for example one already copied from ConversationHistory.
    /// </summary>
    private void OnChatMessageReceived(object? sender, ChatMessage message)
    {
        InvokeAsync(() =>
        {
            if (!Messages.Any(m => m.Id == message.Id))
            {
                Messages.Add(message);
            }
            StateHasChanged();
        });
    }

    /// <summary>
    /// The plan itself is not stored here. A re-render is enough because BuildRenderTree reads
    /// CurrentPlan directly.
    /// </summary>
    private void OnPlanUpdated(object? sender, MigrationPlan plan)
    {
        InvokeAsync(() => StateHasChanged());
    }

    private void ToggleDocumentsPanel()
    {
        ShowDocumentsPanel = !ShowDocumentsPanel;
    }

    /// <summary>
    /// Checks that both connections and an AI provider exist, fetches both schemas, and optionally
    /// narrows them: first it expands the user's wording with synonyms, then it asks which tables
    /// matter. It then opens the orchestrator conversation with the chosen schemas and copies its
    /// history into Messages. The explicit StateHasChanged calls between awaited steps let the
    /// status text update while the handler is still running.
    /// </summary>
    private async Task StartAnalysis()
    {
        // Cleared first so a retry starts without the earlier error. A leftover value would keep
        // the welcome section in place even after a successful run.
        ErrorMessage = null;
        
        if (SourceConnection == null || TargetConnection == null)
        {
            ErrorMessage = "Please configure both source and destination database connections first.";
            StateHasChanged();
            return;
        }

        // With no active provider the analysis stops before any schema is fetched, so a missing
        // setting costs no database work.
        var aiProvider = await SettingsService.GetActiveAiProviderAsync();
        if (aiProvider == null)
        {
            ErrorMessage = "Please configure an AI provider in settings first.";
            StateHasChanged();
            return;
        }

        IsSelectingTables = true;
        SelectionStatusMessage = "Fetching database schemas...";
        StateHasChanged();

        try
        {
            // First, fetch the full schemas
            var sourceService = ConnectionFactory.GetService(SourceConnection);
            var targetService = ConnectionFactory.GetService(TargetConnection);
            
            SourceSchema = await sourceService.GetSchemaAsync(SourceConnection);
            TargetSchema = await targetService.GetSchemaAsync(TargetConnection);

            // If user provided context, use AI to identify relevant tables
            if (!string.IsNullOrWhiteSpace(MigrationContext))
            {
                SelectionStatusMessage = "Expanding keywords with synonyms...";
                StateHasChanged();
                
                // First, expand keywords with synonyms
                var expandedContext = await ExpandKeywordsWithSynonymsAsync(aiProvider, MigrationContext);
                
                SelectionStatusMessage = "AI is identifying relevant tables...";
                StateHasChanged();

                // Both lists come back empty when the AI reply cannot be used, which falls through
                // to the full schemas below.
                var (sourceTableNames, targetTableNames) = await IdentifyRelevantTablesAsync(aiProvider, expandedContext);
                
                // Each side is filtered independently. If the AI names 3 source tables and no
                // target tables, the source is cut down to matching tables while FilterSchema
                // returns the full target schema.
                if (sourceTableNames.Any() || targetTableNames.Any())
                {
                    SelectionStatusMessage = $"Found {sourceTableNames.Count} source and {targetTableNames.Count} target tables. Analyzing schemas...";
                    StateHasChanged();

                    // Create filtered schemas for the AI to analyze
                    FilteredSourceSchema = FilterSchema(SourceSchema, sourceTableNames);
                    FilteredTargetSchema = FilterSchema(TargetSchema, targetTableNames);
                }
                else
                {
                    // If no specific tables identified, use full schema
                    FilteredSourceSchema = SourceSchema;
                    FilteredTargetSchema = TargetSchema;
                }
            }
            else
            {
                // No context provided, use full schemas
                FilteredSourceSchema = SourceSchema;
                FilteredTargetSchema = TargetSchema;
            }

            SelectionStatusMessage = "Generating migration mappings...";
            StateHasChanged();

            // The table-selection status is swapped for the chat's thinking bubble before the long
            // orchestrator call. Since Messages may still be empty here, the welcome section stays
            // until the history copy below.
            IsSelectingTables = false;
            IsAiThinking = true;
            StateHasChanged();

            // Now initialize the conversation with the (potentially filtered) schemas
            await ChatOrchestrator.InitializeConversationAsync(FilteredSourceSchema, FilteredTargetSchema);

            // Immediately update to show the AI's response
            Messages = ChatOrchestrator.ConversationHistory.Where(m => m.Role != ChatRole.System).ToList();
        }
        catch (Exception ex)
        {
            // Setting ErrorMessage keeps the welcome section, with its error box and Analyze
            // button, on screen for a retry.
            ErrorMessage = $"Error analyzing schemas: {ex.Message}";
            
            // Show a more user-friendly message in the chat
            var supportMessage = ex.Message.Contains("rate limit") 
                ? "" 
                : "\n\nPlease verify your database connections are correct and try again.";
            
            Messages.Add(new ChatMessage
            {
                Role = ChatRole.Assistant,
                Content = $"I encountered an error while analyzing the schemas:\n\n{ex.Message}{supportMessage}"
            });
        }
        finally
        {
            // Runs on success and failure alike, so neither flag can stay set and lock the Analyze
            // button or chat input.
            IsSelectingTables = false;
            IsAiThinking = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Sends one system and user prompt asking for synonyms as JSON and returns the original
    /// context with a line of expanded terms appended. Terms from expandedTerms and relatedConcepts
    /// are merged, empty strings are dropped, and duplicates are removed by exact, case-sensitive
    /// match; originalTerms is not read. For example, expandedTerms ["orders","purchases"] and
    /// relatedConcepts ["order_items","orders"] append "Expanded search terms (synonyms): orders,
    /// purchases, order_items". Any failure returns the context unchanged.
    /// </summary>
    private async Task<string> ExpandKeywordsWithSynonymsAsync(AiProviderConfig aiProvider, string context)
    {
        var provider = AiProviderFactory.GetProvider(aiProvider);
        
        var systemPrompt = @"You are a database terminology expert. Given a user's description of data they want to migrate, expand their keywords with synonyms and related database terms that might be used as table names.

For example:
- 'customers' -> customers, clients, buyers, accounts, contacts, users
- 'orders' -> orders, purchases, transactions, sales, invoices
- 'products' -> products, items, goods, inventory, catalog, SKUs
- 'employees' -> employees, staff, workers, personnel, team_members, users

Respond ONLY with valid JSON in this format:
{
  ""originalTerms"": [""term1"", ""term2""],
  ""expandedTerms"": [""term1"", ""synonym1"", ""synonym2"", ""term2"", ""synonym3""],
  ""relatedConcepts"": [""related table names that might be needed""]
}";

        var userPrompt = $@"User's migration description:
{context}

Extract the key data concepts and expand them with synonyms commonly used in database table naming.";

        try
        {
            var response = await provider.SendMessageAsync(aiProvider, systemPrompt, userPrompt);
            
            // Try to parse the response for expanded terms
            var jsonStart = response.IndexOf('{');
            var jsonEnd = response.LastIndexOf('}');
            // The JSON is cut from the first '{' to the last '}', so prose or code fences around
            // it are tolerated. With no braces, IndexOf gives -1 and the method falls through to
            // return the plain context.
            if (jsonStart >= 0 && jsonEnd > jsonStart)
            {
                var jsonStr = response.Substring(jsonStart, jsonEnd - jsonStart + 1);
                using var doc = System.Text.Json.JsonDocument.Parse(jsonStr);
                var root = doc.RootElement;
                
                var allTerms = new List<string>();
                
                if (root.TryGetProperty("expandedTerms", out var expanded))
                {
                    // EnumerateArray throws if the property is not an array, and GetString throws
                    // on non-string items. Both land in the catch, which discards any terms
                    // already gathered.
                    foreach (var term in expanded.EnumerateArray())
                    {
                        var t = term.GetString();
                        if (!string.IsNullOrEmpty(t)) allTerms.Add(t);
                    }
                }
                if (root.TryGetProperty("relatedConcepts", out var related))
                {
                    foreach (var concept in related.EnumerateArray())
                    {
                        var c = concept.GetString();
                        if (!string.IsNullOrEmpty(c)) allTerms.Add(c);
                    }
                }
                
                // Return expanded context with synonyms
                return $"{context}\n\nExpanded search terms (synonyms): {string.Join(", ", allTerms.Distinct())}";
            }
        }
        catch
        {
            // If expansion fails, return original context
        }
        
        return context;
    }

    /// <summary>
    /// Asks the AI which source and target tables match the (possibly expanded) context and returns
    /// the names exactly as the AI wrote them, for FilterSchema to match. It relies on SourceSchema
    /// and TargetSchema having been fetched, which StartAnalysis does before calling it. A reply
    /// without usable JSON, or any exception, yields two empty lists, which the caller treats as
    /// using all tables.
    /// </summary>
    private async Task<(List<string> SourceTables, List<string> TargetTables)> IdentifyRelevantTablesAsync(
        AiProviderConfig aiProvider, string context)
    {
        var provider = AiProviderFactory.GetProvider(aiProvider);
        
        // Full names of every table on both sides go into a single prompt, so the prompt grows
        // with the size of the schemas.
        var sourceTableNames = SourceSchema!.Tables.Select(t => t.FullName).ToList();
        var targetTableNames = TargetSchema!.Tables.Select(t => t.FullName).ToList();

        var systemPrompt = @"You are a database migration assistant. Given a user's migration requirements and lists of table names from source and target databases, identify which tables are relevant to the migration.

IMPORTANT: The user may use different terminology than the actual table names. Look for:
- Synonyms (Customer vs Client, Order vs Purchase, Product vs Item)
- Abbreviations (Cust, Ord, Prod, Inv)
- Different naming conventions (user_accounts vs Users vs tblUser)
- Related/supporting tables (if they want 'orders', include OrderItems, OrderStatus, etc.)

Respond ONLY with valid JSON in this exact format:
{
  ""sourceTables"": [""table1"", ""table2""],
  ""targetTables"": [""table1"", ""table2""],
  ""reasoning"": ""Brief explanation of why these tables were selected""
}

Be inclusive - if a table might be related (like lookup tables, audit tables, or tables that likely have foreign key relationships), include it.";

        var userPrompt = $@"User's migration requirement:
{context}

Source database tables ({sourceTableNames.Count} total):
{string.Join(", ", sourceTableNames)}

Target database tables ({targetTableNames.Count} total):
{string.Join(", ", targetTableNames)}

Which tables from each database are relevant to this migration? Remember to match synonyms and related terms.";

        try
        {
            var response = await provider.SendMessageAsync(aiProvider, systemPrompt, userPrompt);
            
            // Parse the JSON response
            var jsonStart = response.IndexOf('{');
            var jsonEnd = response.LastIndexOf('}');
            if (jsonStart >= 0 && jsonEnd > jsonStart)
            {
                var jsonStr = response.Substring(jsonStart, jsonEnd - jsonStart + 1);
                using var doc = System.Text.Json.JsonDocument.Parse(jsonStr);
                var root = doc.RootElement;
                
                var sourceTables = new List<string>();
                var targetTables = new List<string>();
                
                // A missing property leaves that side's list empty, so FilterSchema keeps the full
                // schema for that side only.
                if (root.TryGetProperty("sourceTables", out var srcProp))
                {
                    foreach (var t in srcProp.EnumerateArray())
                    {
                        var tableName = t.GetString();
                        if (!string.IsNullOrEmpty(tableName))
                            sourceTables.Add(tableName);
                    }
                }
                
                if (root.TryGetProperty("targetTables", out var tgtProp))
                {
                    foreach (var t in tgtProp.EnumerateArray())
                    {
                        var tableName = t.GetString();
                        if (!string.IsNullOrEmpty(tableName))
                            targetTables.Add(tableName);
                    }
                }
                
                return (sourceTables, targetTables);
            }
        }
        catch
        {
            // If parsing fails, return empty lists (will use all tables)
        }
        
        // Reached when the reply has no brace-delimited JSON or when parsing threw.
        return (new List<string>(), new List<string>());
    }

    /// <summary>
    /// Returns the same schema instance when no names were given. Otherwise it builds a new schema
    /// holding only ConnectionId, DatabaseName, AnalyzedAt and the tables whose FullName or
    /// TableName equals a returned name, ignoring case. For a table with FullName "sales.Orders"
    /// and TableName "Orders", either "SALES.ORDERS" or "orders" keeps it, while "Order" does not.
    /// Names that match no table are dropped silently, so the result can hold zero tables.
    /// </summary>
    private DatabaseSchema FilterSchema(DatabaseSchema fullSchema, List<string> relevantTables)
    {
        if (!relevantTables.Any())
            return fullSchema;

        return new DatabaseSchema
        {
            ConnectionId = fullSchema.ConnectionId,
            DatabaseName = fullSchema.DatabaseName,
            AnalyzedAt = fullSchema.AnalyzedAt,
            Tables = fullSchema.Tables.Where(t => 
                relevantTables.Any(rt => 
                    rt.Equals(t.FullName, StringComparison.OrdinalIgnoreCase) ||
                    rt.Equals(t.TableName, StringComparison.OrdinalIgnoreCase)
                )
            ).ToList()
        };
    }

    /// <summary>
    /// Sends the typed text through the orchestrator and shows the reply as it streams. The
    /// assistant bubble is added only on the first chunk, so an empty stream never shows an empty
    /// message.
    /// </summary>
    private async Task SendMessage()
    {
        if (string.IsNullOrWhiteSpace(UserInput)) return;

        // The text is copied and the box cleared before any await, so the textarea empties at once
        // and a second Enter during streaming finds blank input and returns.
        var input = UserInput;
        UserInput = "";
        IsAiThinking = true;
        StateHasChanged();

        try
        {
            // Create placeholder for streaming message
            var streamingMessage = new ChatMessage
            {
                Role = ChatRole.Assistant,
                Content = ""
            };
            bool streamingMessageAdded = false;

            // Stream response from AI
            await foreach (var chunk in ChatOrchestrator.StreamUserMessageAsync(input))
            {
                if (!streamingMessageAdded)
                {
                    Messages.Add(streamingMessage);
                    streamingMessageAdded = true;
                }
                // Each chunk is appended to the same message object and a render is requested, so
                // the bubble grows in place.
                streamingMessage.Content += chunk;
                StateHasChanged();
            }

            // Remove placeholder
            if (streamingMessageAdded)
            {
                // The placeholder is removed once streaming ends. The page keeps no copy of the
                // streamed text itself; what stays in the list is whatever the orchestrator
                // delivers through OnChatMessageReceived.
                Messages.Remove(streamingMessage);
            }
        }
        catch (Exception ex)
        {
            // A failure mid-stream leaves any placeholder already added in the list, with its
            // partial text, followed by this error message.
            Messages.Add(new ChatMessage
            {
                Role = ChatRole.Assistant,
                Content = $"I encountered an error: {ex.Message}"
            });
        }
        finally
        {
            // Runs whether the stream finished or threw, which re-enables the chat input.
            IsAiThinking = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Enter alone sends; Shift+Enter does not, so the textarea can take multi-line input. Blank
    /// input is ignored inside SendMessage.
    /// </summary>
    private async Task HandleKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter" && !e.ShiftKey)
        {
            await SendMessage();
        }
    }

    /// <summary>
    /// For each chosen file, records its name, extension, size and the currently selected
    /// DocumentType, reads text content only for small text-like files, persists the document and
    /// then adds it to the visible list.
    /// </summary>
    private async Task HandleFileUpload(InputFileChangeEventArgs e)
    {
        // GetMultipleFiles throws if more files are selected than it is allowed, so it allows them all.
        foreach (var file in e.GetMultipleFiles(e.FileCount))
        {
            var doc = new AssistanceDocument
            {
                FileName = file.Name,
                FileType = Path.GetExtension(file.Name),
                FileSizeBytes = file.Size,
                DocumentType = SelectedDocumentType
            };

            // Read file content; PDF, Word and Excel files are binary, not text, and keep none
            if (file.Size < 5 * 1024 * 1024 && doc.FileType.ToLowerInvariant() is ".txt" or ".md" or ".csv") // 5MB limit
            {
                // OpenReadStream throws if the file exceeds its maximum. Passing the same 5 MB
                // limit as the check above keeps that from happening for files that pass it.
                using var stream = file.OpenReadStream(5 * 1024 * 1024);
                using var reader = new StreamReader(stream);
                // The content is read as text with StreamReader's default encoding.
                doc.Content = await reader.ReadToEndAsync();
            }

            // Save to local persistence
            await SettingsService.SaveAssistanceDocumentAsync(doc);
            UploadedDocuments.Add(doc);
        }
    }

    private void HandleFileDrop()
    {
    }

    /// <summary>
    /// Deletes from persistence first and only then from the in-memory list. If the delete throws,
    /// the document stays visible.
    /// </summary>
    private async Task RemoveDocument(Guid id)
    {
        // Delete from persistence
        await SettingsService.DeleteAssistanceDocumentAsync(id);
        UploadedDocuments.RemoveAll(d => d.Id == id);
    }

    /// <summary>
    /// Display labels for each known DocumentType. Any member not listed falls back to its enum
    /// name.
    /// </summary>
    private string FormatDocType(DocumentType type) => type switch
    {
        DocumentType.SchemaDocumentation => "Schema Documentation",
        DocumentType.UserGuide => "User Guide",
        DocumentType.DataDictionary => "Data Dictionary",
        DocumentType.ERDiagram => "ER Diagram",
        DocumentType.MigrationNotes => "Migration Notes",
        DocumentType.Other => "Other",
        _ => type.ToString()
    };

    /// <summary>
    /// Path.GetExtension keeps the leading dot and gives an empty string when there is no
    /// extension, so a name without an extension gets the folder icon. Matching is case-insensitive
    /// through ToLower.
    /// </summary>
    private string GetDocIcon(string fileType) => fileType.ToLower() switch
    {
        ".pdf" => "📕",
        ".doc" or ".docx" => "📘",
        ".txt" or ".md" => "📄",
        ".csv" or ".xlsx" => "📊",
        _ => "📁"
    };

    /// <summary>
    /// Uses binary units, for example 1023 gives "1023 B", 1536 gives "1.5 KB" and 5242880 gives
    /// "5.0 MB". F1 formatting follows the current culture's decimal separator.
    /// </summary>
    private string FormatFileSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes / (1024.0 * 1024.0):F1} MB";
    }

    private async Task PreviewMigrationScript()
    {
        // Returns quietly with no plan. The button that calls this is only rendered when a plan
        // with mappings exists.
        if (ChatOrchestrator.CurrentPlan == null) return;
        
        try
        {
            // Generate the migration script
            var script = await MigrationService.GenerateMigrationScriptAsync(ChatOrchestrator.CurrentPlan);
            
            // Add the script preview to the chat
            Messages.Add(new ChatMessage
            {
                Role = ChatRole.Assistant,
                Content = $"Here's a preview of the migration script that will be executed:\n\n```sql\n{script}\n```\n\nClick **Execute Migration** when you're ready to run this."
            });
            StateHasChanged();
        }
        catch (Exception ex)
        {
            Messages.Add(new ChatMessage
            {
                Role = ChatRole.Assistant,
                Content = $"Error generating script preview: {ex.Message}"
            });
            StateHasChanged();
        }
    }

    /// <summary>
    /// Sets IsApproved on every mapping object of the current plan in place, then posts a
    /// confirmation. The re-render turns the badge to "All approved" and disables this button.
    /// </summary>
    private void ApproveAllMappings()
    {
        if (ChatOrchestrator.CurrentPlan?.TableMappings == null) return;
        
        foreach (var mapping in ChatOrchestrator.CurrentPlan.TableMappings)
        {
            mapping.IsApproved = true;
        }
        
        Messages.Add(new ChatMessage
        {
            Role = ChatRole.Assistant,
            Content = $"All {ChatOrchestrator.CurrentPlan.TableMappings.Count} table mappings have been approved. You can now click **Execute Migration** to begin the data transfer."
        });
        StateHasChanged();
    }

    /// <summary>
    /// Checks that a plan and both connections exist, asks the migration service to validate, and
    /// runs the migration with live progress and a cancellation token. Every outcome ends as an
    /// assistant message in the chat.
    /// </summary>
    private async Task ExecuteMigration()
    {
        // Built before the check so the failure message can show which of the three prerequisites
        // was missing.
        var debugInfo = $"Plan: {(ChatOrchestrator.CurrentPlan != null ? "Yes" : "No")}, " +
                        $"Source: {(SourceConnection != null ? SourceConnection.Name : "null")}, " +
                        $"Target: {(TargetConnection != null ? TargetConnection.Name : "null")}";
        
        if (ChatOrchestrator.CurrentPlan == null || SourceConnection == null || TargetConnection == null)
        {
            Messages.Add(new ChatMessage
            {
                Role = ChatRole.Assistant,
                Content = $"Cannot execute migration: Missing plan or database connections.\n\nDebug: {debugInfo}"
            });
            StateHasChanged();
            return;
        }

        // Validate first
        var validation = await MigrationService.ValidateMigrationAsync(
            ChatOrchestrator.CurrentPlan, SourceConnection, TargetConnection);
        
        if (!validation)
        {
            // Each plan issue becomes a line such as "- [Error] Missing key" when Severity is
            // Error and Description is "Missing key". The list is read from CurrentPlan.Issues
            // after validation returns.
            var issueList = string.Join("\n", ChatOrchestrator.CurrentPlan.Issues
                .Select(i => $"- [{i.Severity}] {i.Description}"));
            
            Messages.Add(new ChatMessage
            {
                Role = ChatRole.Assistant,
                Content = $"Migration validation failed. Please address these issues:\n\n{issueList}"
            });
            StateHasChanged();
            return;
        }

        // Start migration
        MigrationInProgress = true;
        _migrationCts = new CancellationTokenSource();
        // A fresh progress object makes the overlay start from zero rather than from the previous
        // run's figures.
        CurrentProgress = new MigrationProgress();
        StateHasChanged();

        Messages.Add(new ChatMessage
        {
            Role = ChatRole.Assistant,
            Content = "🚀 Starting migration... I'll keep you updated on the progress."
        });

        try
        {
            // Each report replaces CurrentProgress and requests a render through InvokeAsync,
            // which is needed whenever the callback runs off the renderer's context.
            var progress = new Progress<MigrationProgress>(p =>
            {
                CurrentProgress = p;
                InvokeAsync(() => StateHasChanged());
            });

            var result = await MigrationService.ExecuteMigrationAsync(
                ChatOrchestrator.CurrentPlan, 
                SourceConnection, 
                TargetConnection, 
                progress,
                _migrationCts.Token);

            // Any reported error switches to the summary form with no per-table lines. Otherwise
            // each completed table gets a line, for example "- Customers: 12,000 rows (2.5s)".
            if (result.Errors.Any())
            {
                var errors = string.Join("\n", result.Errors.Select(e => $"- {e}"));
                Messages.Add(new ChatMessage
                {
                    Role = ChatRole.Assistant,
                    Content = $"⚠️ Migration completed with errors:\n\n{errors}\n\n**Summary:** {result.TotalRowsProcessed:N0} rows processed across {result.CompletedTables.Count} tables."
                });
            }
            else
            {
                var tableResults = string.Join("\n", result.CompletedTables
                    .Select(t => $"- {t.TableName}: {t.RowsMigrated:N0} rows ({t.Duration.TotalSeconds:F1}s)"));
                
                Messages.Add(new ChatMessage
                {
                    Role = ChatRole.Assistant,
                    Content = $"✅ Migration completed successfully!\n\n**Results:**\n{tableResults}\n\n**Total:** {result.TotalRowsProcessed:N0} rows migrated."
                });
            }
        }
        catch (OperationCanceledException)
        {
            Messages.Add(new ChatMessage
            {
                Role = ChatRole.Assistant,
                Content = "Migration was cancelled."
            });
        }
        catch (Exception ex)
        {
            Messages.Add(new ChatMessage
            {
                Role = ChatRole.Assistant,
                Content = $"❌ Migration failed: {ex.Message}"
            });
        }
        finally
        {
            // Runs for success, errors, cancellation and exceptions alike, so the overlay always
            // closes and the buttons come back.
            MigrationInProgress = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// The null-conditional call makes a click harmless when no run has created a token source yet.
    /// </summary>
    private void CancelMigration()
    {
        // The overlay stays until the migration task observes the token and its finally hides it,
        // so Execute cannot start a second run alongside the cancelled one.
        _migrationCts?.Cancel();
    }

    /// <summary>
    /// Detaches both handlers so the orchestrator's events stop reaching this component after
    /// removal and no longer keep it referenced through the delegates. Then it disposes the last
    /// token source.
    /// </summary>
    public void Dispose()
    {
        ChatOrchestrator.OnMessageReceived -= OnChatMessageReceived;
        ChatOrchestrator.OnPlanUpdated -= OnPlanUpdated;
        _migrationCts?.Dispose();
    }

    /// <summary>
    /// A raw string literal, so indentation up to the closing quotes is trimmed and the CSS needs
    /// no escaping. Its class names match those used in BuildRenderTree; for example the rule for
    /// the upload area's file input stretches the hidden input over the whole drop area, so a click
    /// anywhere opens the file picker.
    /// </summary>
    private const string PageStyles = """
        <style>
            .migrate-container {
                max-width: 1400px;
                margin: 0 auto;
                height: calc(100vh - 180px);
                display: flex;
                flex-direction: column;
            }

            .migrate-header {
                display: flex;
                justify-content: space-between;
                align-items: flex-start;
                margin-bottom: 1.5rem;
            }

            .migrate-header h2 {
                margin: 0 0 0.5rem;
                color: #fff;
            }

            .page-description {
                color: #888;
                margin: 0;
            }

            .workspace-grid {
                display: grid;
                grid-template-columns: 1fr;
                gap: 1.5rem;
                flex: 1;
                min-height: 0;
            }

            .workspace-grid.with-docs {
                grid-template-columns: 1fr 350px;
            }

            .chat-panel {
                display: flex;
                flex-direction: column;
                background: rgba(255, 255, 255, 0.03);
                border: 1px solid rgba(255, 255, 255, 0.1);
                border-radius: 12px;
                overflow: hidden;
            }

            .schema-summary {
                display: flex;
                align-items: center;
                gap: 1rem;
                padding: 1rem 1.5rem;
                background: rgba(0, 0, 0, 0.2);
                border-bottom: 1px solid rgba(255, 255, 255, 0.1);
            }

            .schema-card {
                flex: 1;
                padding: 0.75rem 1rem;
                border-radius: 8px;
            }

            .schema-card.source {
                background: rgba(255, 152, 0, 0.1);
                border: 1px solid rgba(255, 152, 0, 0.2);
            }

            .schema-card.destination {
                background: rgba(76, 175, 80, 0.1);
                border: 1px solid rgba(76, 175, 80, 0.2);
            }

            .schema-card h4 {
                margin: 0 0 0.25rem;
                font-size: 0.9rem;
                color: #fff;
            }

            .schema-stats {
                display: flex;
                gap: 1rem;
                font-size: 0.85rem;
                color: #aaa;
            }

            .not-connected {
                font-size: 0.85rem;
                color: #666;
            }

            .schema-arrow {
                font-size: 1.5rem;
                color: #4facfe;
            }

            .chat-messages {
                flex: 1;
                overflow-y: auto;
                padding: 1.5rem;
                display: flex;
                flex-direction: column;
                gap: 1rem;
            }

            .welcome-message {
                text-align: center;
                padding: 3rem;
                color: #888;
            }

            .welcome-message h3 {
                color: #fff;
                margin-bottom: 1rem;
            }

            .welcome-message p {
                margin-bottom: 1rem;
            }

            .chat-message {
                display: flex;
                gap: 1rem;
                max-width: 85%;
            }

            .chat-message.user {
                align-self: flex-end;
                flex-direction: row-reverse;
            }

            .message-avatar {
                width: 36px;
                height: 36px;
                background: rgba(255, 255, 255, 0.1);
                border-radius: 50%;
                display: flex;
                align-items: center;
                justify-content: center;
                font-size: 1.25rem;
                flex-shrink: 0;
            }

            .message-content {
                background: rgba(255, 255, 255, 0.05);
                border-radius: 12px;
                padding: 0.75rem 1rem;
            }

            .chat-message.user .message-content {
                background: rgba(79, 172, 254, 0.2);
            }

            .message-header {
                display: flex;
                justify-content: space-between;
                margin-bottom: 0.5rem;
                font-size: 0.8rem;
            }

            .message-role {
                color: #4facfe;
                font-weight: 500;
            }

            .message-time {
                color: #666;
            }

            .message-text {
                color: #ddd;
                white-space: pre-wrap;
                line-height: 1.5;
            }

            .thinking-indicator {
                display: flex;
                gap: 4px;
            }

            .thinking-indicator span {
                width: 8px;
                height: 8px;
                background: #4facfe;
                border-radius: 50%;
                animation: bounce 1.4s infinite ease-in-out;
            }

            .thinking-indicator span:nth-child(1) { animation-delay: -0.32s; }
            .thinking-indicator span:nth-child(2) { animation-delay: -0.16s; }

            @keyframes bounce {
                0%, 80%, 100% { transform: scale(0); }
                40% { transform: scale(1); }
            }

            .chat-input-area {
                display: flex;
                gap: 0.75rem;
                padding: 1rem 1.5rem;
                background: rgba(0, 0, 0, 0.2);
                border-top: 1px solid rgba(255, 255, 255, 0.1);
            }

            .chat-input-area textarea {
                flex: 1;
                padding: 0.75rem 1rem;
                background: rgba(0, 0, 0, 0.3);
                border: 1px solid rgba(255, 255, 255, 0.1);
                border-radius: 8px;
                color: #fff;
                font-size: 1rem;
                resize: none;
                font-family: inherit;
            }

            .chat-input-area textarea:focus {
                outline: none;
                border-color: #4facfe;
            }

            .send-btn {
                width: 50px;
                height: 50px;
                padding: 0;
                font-size: 1.25rem;
            }

            .documents-panel {
                background: rgba(255, 255, 255, 0.03);
                border: 1px solid rgba(255, 255, 255, 0.1);
                border-radius: 12px;
                padding: 1.25rem;
                display: flex;
                flex-direction: column;
                overflow-y: auto;
            }

            .documents-panel .panel-header {
                display: flex;
                justify-content: space-between;
                align-items: center;
                margin-bottom: 1rem;
            }

            .documents-panel h3 {
                margin: 0;
                color: #fff;
                font-size: 1.1rem;
            }

            .btn-close {
                background: none;
                border: none;
                color: #888;
                font-size: 1.5rem;
                cursor: pointer;
                padding: 0;
                line-height: 1;
            }

            .panel-description {
                color: #888;
                font-size: 0.9rem;
                margin-bottom: 1rem;
            }

            .upload-area {
                position: relative;
                border: 2px dashed rgba(255, 255, 255, 0.2);
                border-radius: 8px;
                padding: 2rem;
                text-align: center;
                margin-bottom: 1rem;
                transition: border-color 0.2s;
            }

            .upload-area:hover {
                border-color: #4facfe;
            }

            .upload-area input[type="file"] {
                position: absolute;
                inset: 0;
                opacity: 0;
                cursor: pointer;
            }

            .upload-content {
                pointer-events: none;
            }

            .upload-icon {
                font-size: 2rem;
                display: block;
                margin-bottom: 0.5rem;
            }

            .upload-content p {
                color: #aaa;
                margin: 0 0 0.25rem;
            }

            .upload-content small {
                color: #666;
            }

            .document-type-selector {
                margin-bottom: 1rem;
            }

            .document-type-selector label {
                display: block;
                margin-bottom: 0.5rem;
                color: #aaa;
                font-size: 0.9rem;
            }

            .form-control {
                width: 100%;
                padding: 0.5rem 0.75rem;
                background: rgba(0, 0, 0, 0.3);
                border: 1px solid rgba(255, 255, 255, 0.1);
                border-radius: 6px;
                color: #fff;
                font-size: 0.9rem;
            }

            .documents-list {
                flex: 1;
            }

            .documents-list h4 {
                margin: 0 0 0.75rem;
                color: #aaa;
                font-size: 0.85rem;
                text-transform: uppercase;
            }

            .document-item {
                display: flex;
                align-items: center;
                gap: 0.75rem;
                padding: 0.75rem;
                background: rgba(255, 255, 255, 0.05);
                border-radius: 8px;
                margin-bottom: 0.5rem;
            }

            .doc-icon {
                font-size: 1.25rem;
            }

            .doc-info {
                flex: 1;
                min-width: 0;
            }

            .doc-name {
                display: block;
                color: #fff;
                font-size: 0.9rem;
                white-space: nowrap;
                overflow: hidden;
                text-overflow: ellipsis;
            }

            .doc-meta {
                font-size: 0.8rem;
                color: #666;
            }

            .btn-remove {
                background: none;
                border: none;
                cursor: pointer;
                opacity: 0.5;
                transition: opacity 0.2s;
            }

            .btn-remove:hover {
                opacity: 1;
            }

            .btn {
                padding: 0.75rem 1.5rem;
                border: none;
                border-radius: 8px;
                font-size: 0.95rem;
                font-weight: 500;
                cursor: pointer;
                transition: all 0.2s;
            }

            .btn:disabled {
                opacity: 0.6;
                cursor: not-allowed;
            }

            .btn-secondary {
                background: rgba(255, 255, 255, 0.1);
                color: #fff;
            }

            .btn-primary {
                background: linear-gradient(135deg, #4facfe, #00f2fe);
                color: #1a1a2e;
            }

            .migration-progress-overlay {
                position: fixed;
                inset: 0;
                background: rgba(0, 0, 0, 0.8);
                display: flex;
                align-items: center;
                justify-content: center;
                z-index: 100;
            }

            .progress-card {
                background: #1a1a2e;
                border: 1px solid rgba(255, 255, 255, 0.1);
                border-radius: 12px;
                padding: 2rem;
                min-width: 400px;
                text-align: center;
            }

            .progress-card h3 {
                margin: 0 0 1.5rem;
                color: #fff;
            }

            .progress-bar {
                height: 8px;
                background: rgba(255, 255, 255, 0.1);
                border-radius: 4px;
                overflow: hidden;
                margin-bottom: 1rem;
            }

            .progress-fill {
                height: 100%;
                background: linear-gradient(90deg, #4facfe, #00f2fe);
                transition: width 0.3s;
            }

            .progress-stats {
                display: flex;
                justify-content: space-between;
                color: #aaa;
                font-size: 0.9rem;
                margin-bottom: 1.5rem;
            }

            .error-message {
                margin: 1rem 0;
                padding: 0.75rem 1rem;
                background: rgba(244, 67, 54, 0.1);
                border: 1px solid rgba(244, 67, 54, 0.3);
                border-radius: 8px;
                color: #f44336;
                font-size: 0.9rem;
            }

            .migration-context-input {
                max-width: 600px;
                margin: 1.5rem auto;
                text-align: left;
            }

            .migration-context-input textarea {
                width: 100%;
                padding: 1rem;
                background: rgba(0, 0, 0, 0.3);
                border: 1px solid rgba(255, 255, 255, 0.2);
                border-radius: 8px;
                color: #fff;
                font-size: 0.95rem;
                font-family: inherit;
                resize: vertical;
                min-height: 100px;
            }

            .migration-context-input textarea:focus {
                outline: none;
                border-color: #4facfe;
            }

            .migration-context-input textarea::placeholder {
                color: #666;
            }

            .context-hint {
                display: flex;
                align-items: flex-start;
                gap: 0.5rem;
                margin-top: 0.75rem;
                padding: 0.75rem;
                background: rgba(79, 172, 254, 0.1);
                border-radius: 6px;
                font-size: 0.85rem;
                color: #aaa;
            }

            .hint-icon {
                flex-shrink: 0;
            }

            .table-selection-status {
                display: flex;
                flex-direction: column;
                align-items: center;
                gap: 1rem;
                padding: 1.5rem;
            }

            .table-selection-status p {
                color: #4facfe;
                margin: 0;
            }

            .migration-action-panel {
                display: flex;
                justify-content: space-between;
                align-items: center;
                padding: 1rem 1.5rem;
                background: rgba(79, 172, 254, 0.1);
                border-top: 1px solid rgba(79, 172, 254, 0.2);
            }

            .mapping-summary {
                display: flex;
                align-items: center;
                gap: 1rem;
            }

            .mapping-count {
                color: #fff;
                font-weight: 500;
            }

            .approval-status {
                padding: 0.25rem 0.75rem;
                border-radius: 12px;
                font-size: 0.85rem;
            }

            .approval-status.pending {
                background: rgba(255, 152, 0, 0.2);
                color: #ff9800;
            }

            .approval-status.approved {
                background: rgba(76, 175, 80, 0.2);
                color: #4caf50;
            }

            .action-buttons {
                display: flex;
                gap: 0.75rem;
            }

            .btn-execute {
                background: linear-gradient(135deg, #4caf50, #8bc34a);
                color: #fff;
            }

            .btn-execute:hover:not(:disabled) {
                background: linear-gradient(135deg, #43a047, #7cb342);
            }
        </style>
        """;
}
