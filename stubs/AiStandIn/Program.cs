// Stand-in for the OpenAI, Azure OpenAI, Anthropic and Ollama HTTP APIs that CyroDex's AI providers
// call: one server on 127.0.0.1 speaking all four wire formats on one port, its answers worked out
// from the prompts CyroDex sends (Answers.cs).
// Start: dotnet run --project stubs/AiStandIn -- <port>   (11434 serves Ollama's default endpoint)
var app = await CyroDex.Stubs.AiStandIn.StandIn.StartAsync(int.Parse(args[0]));
Console.WriteLine($"AI stand-in listening on {app.Urls.First()}");
await app.WaitForShutdownAsync();
