// Stand-in for a COSIMA server and its OpenID Connect sign-in provider, which can't be had here.
// Usage: dotnet run --project stubs/CosimaServer [-- DATA_FOLDER]; the data folder defaults to the one beside the program.
using CosimaServer;

string dataDirectory = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "data");
await CosimaServerApp.Create(dataDirectory).RunAsync();
