// Stand-in for the ValriVo service (a server that commands other machines, with SMS sign-in and ad services inside);
// the real service is not in this repository. Start: dotnet run --project stubs/RemoteService [-- --urls http://127.0.0.1:PORT]
using ValriVo.RemoteService;

RemoteServiceApp.Build(args).Run();
