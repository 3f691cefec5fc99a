// Stand-in for the SyraRex ERP server, which can't be had here: a small working replacement that serves
// the agent's v1 desktop API from memory, seeded from seed.json beside it.
//   dotnet run --project stubs/SyraRexServer -- --urls http://127.0.0.1:5080
using SyraRexServer;

var app = StubServer.Build(Seed.Load(Path.Combine(AppContext.BaseDirectory, "seed.json")), args);
app.Run();
