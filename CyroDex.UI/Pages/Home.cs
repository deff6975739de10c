/*
 * Renders the landing page at the site root as two fixed blocks of HTML: the page content and a
 * stylesheet for it. The component has no parameters, fields or event handlers, so every render
 * emits the same output. Its links use relative hrefs, so the browser resolves them against the
 * document's base URI rather than the current path. The CSS class names in the stylesheet must
 * stay in step with the ones in the content markup, because nothing checks that they match.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace CyroDex.UI.Pages
{
    /// <summary>
    /// The route template "/" makes this the component the router picks for the application root;
    /// the class derives straight from ComponentBase and is written in C# instead of a .razor file,
    /// so it builds its own render tree.
    /// </summary>
    [Route("/")]
    public class Home : ComponentBase
    {
        /// <summary>
        /// Raw string literal, so the indentation of the closing quotes is stripped from every
        /// line. The blank line before the closing quotes leaves one trailing newline in the value.
        /// The text is passed through as raw markup, so anything that looks like Razor syntax or a
        /// component tag inside it stays literal HTML.
        /// </summary>
        private const string PageMarkup = """
            <div class="home-container">
                <div class="hero-section">
                    <h2>Welcome to CyroDex</h2>
                    <p class="hero-text">
                        Break free from vendor lock-in. Migrate your CRM, PSA, or RMM data to a new platform
                        with the power of AI-assisted intelligent mapping.
                    </p>
                </div>

                <div class="steps-grid">
                    <div class="step-card">
                        <div class="step-number">1</div>
                        <div class="step-icon">🔌</div>
                        <h3>Connect</h3>
                        <p>Connect to your source and destination databases. We support SQL Server, MySQL, PostgreSQL, and SQLite.</p>
                        <a href="connections" class="step-link">Set up connections →</a>
                    </div>

                    <div class="step-card">
                        <div class="step-number">2</div>
                        <div class="step-icon">🤖</div>
                        <h3>Configure AI</h3>
                        <p>Add your AI provider API keys. We support OpenAI, Anthropic Claude, Azure OpenAI, and local Ollama.</p>
                        <a href="ai-settings" class="step-link">Configure AI →</a>
                    </div>

                    <div class="step-card">
                        <div class="step-number">3</div>
                        <div class="step-icon">💬</div>
                        <h3>Converse & Map</h3>
                        <p>Chat with the AI to understand your data, resolve mapping questions, and fine-tune the migration plan.</p>
                        <a href="migrate" class="step-link">Start migration →</a>
                    </div>

                    <div class="step-card">
                        <div class="step-number">4</div>
                        <div class="step-icon">🚀</div>
                        <h3>Migrate</h3>
                        <p>Execute the migration with real-time progress tracking, validation, and rollback capabilities.</p>
                        <a href="migrate" class="step-link">Begin →</a>
                    </div>
                </div>

                <div class="features-section">
                    <h3>Key Features</h3>
                    <div class="features-grid">
                        <div class="feature">
                            <span class="feature-icon">🧠</span>
                            <div>
                                <strong>Intelligent Mapping</strong>
                                <p>AI analyzes schemas and suggests optimal field mappings</p>
                            </div>
                        </div>

                        <div class="feature">
                            <span class="feature-icon">💡</span>
                            <div>
                                <strong>Smart Problem Solving</strong>
                                <p>Proactively identifies orphaned records, type mismatches, and missing data</p>
                            </div>
                        </div>

                        <div class="feature">
                            <span class="feature-icon">📄</span>
                            <div>
                                <strong>Documentation Upload</strong>
                                <p>Upload schema docs, user guides, and data dictionaries to help the AI understand your data</p>
                            </div>
                        </div>

                        <div class="feature">
                            <span class="feature-icon">🔒</span>
                            <div>
                                <strong>Secure & Local</strong>
                                <p>Your data stays on your machine. Only schema information is shared with AI.</p>
                            </div>
                        </div>
                    </div>
                </div>
            </div>

            """;

        /// <summary>
        /// The rules sit in a plain style element, not an isolated component stylesheet, so they
        /// are global while the page is shown and can style matching classes elsewhere in the
        /// layout. The .step-number badge is positioned absolutely at top -12px against .step-card,
        /// which only works because .step-card is position: relative. Grid example: with the
        /// container at its 1200px maximum, four step cards need 4×250 + 3×24px gaps = 1072px, so
        /// all four share a row. The features grid loses 2rem of padding on each side, leaving
        /// 1136px, and four features need 4×280 + 72 = 1192px, so only three fit per row.
        /// </summary>
        private const string StyleMarkup = """
            <style>
                .home-container {
                    max-width: 1200px;
                    margin: 0 auto;
                }

                .hero-section {
                    text-align: center;
                    margin-bottom: 3rem;
                }

                .hero-section h2 {
                    font-size: 2.5rem;
                    margin-bottom: 1rem;
                    background: linear-gradient(90deg, #4facfe, #00f2fe);
                    -webkit-background-clip: text;
                    -webkit-text-fill-color: transparent;
                    background-clip: text;
                }

                .hero-text {
                    font-size: 1.2rem;
                    color: #aaa;
                    max-width: 700px;
                    margin: 0 auto;
                }

                .steps-grid {
                    display: grid;
                    grid-template-columns: repeat(auto-fit, minmax(250px, 1fr));
                    gap: 1.5rem;
                    margin-bottom: 3rem;
                }

                .step-card {
                    position: relative;
                    background: rgba(255, 255, 255, 0.05);
                    border: 1px solid rgba(255, 255, 255, 0.1);
                    border-radius: 12px;
                    padding: 2rem;
                    transition: all 0.3s ease;
                }

                .step-card:hover {
                    background: rgba(255, 255, 255, 0.08);
                    border-color: rgba(79, 172, 254, 0.3);
                    transform: translateY(-4px);
                }

                .step-number {
                    position: absolute;
                    top: -12px;
                    left: 20px;
                    background: linear-gradient(135deg, #4facfe, #00f2fe);
                    color: #1a1a2e;
                    font-weight: 700;
                    width: 28px;
                    height: 28px;
                    border-radius: 50%;
                    display: flex;
                    align-items: center;
                    justify-content: center;
                }

                .step-icon {
                    font-size: 2.5rem;
                    margin-bottom: 1rem;
                }

                .step-card h3 {
                    margin: 0 0 0.5rem;
                    color: #fff;
                }

                .step-card p {
                    color: #999;
                    font-size: 0.95rem;
                    margin-bottom: 1rem;
                }

                .step-link {
                    color: #4facfe;
                    text-decoration: none;
                    font-weight: 500;
                }

                .step-link:hover {
                    text-decoration: underline;
                }

                .features-section {
                    background: rgba(255, 255, 255, 0.03);
                    border-radius: 12px;
                    padding: 2rem;
                }

                .features-section h3 {
                    margin: 0 0 1.5rem;
                    color: #fff;
                }

                .features-grid {
                    display: grid;
                    grid-template-columns: repeat(auto-fit, minmax(280px, 1fr));
                    gap: 1.5rem;
                }

                .feature {
                    display: flex;
                    gap: 1rem;
                    align-items: flex-start;
                }

                .feature-icon {
                    font-size: 1.5rem;
                }

                .feature strong {
                    color: #fff;
                    display: block;
                    margin-bottom: 0.25rem;
                }

                .feature p {
                    color: #888;
                    font-size: 0.9rem;
                    margin: 0;
                }
            </style>
            """;

        /// <summary>
        /// Emits two markup frames and nothing else, so a re-render finds identical content and
        /// leaves the DOM unchanged.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers must be fixed literals that stay the same across renders, because
            // the diffing step matches frames by them. Computing them at run time, or reusing one
            // number for both calls, would break that matching.
            builder.AddMarkupContent(0, PageMarkup);
            // The style element goes after the content, but CSS from a later style element still
            // applies to earlier elements, so swapping the two calls would not change the look.
            // Only the sequence numbers would then need to stay distinct.
            builder.AddMarkupContent(1, StyleMarkup);
        }
    }
}
