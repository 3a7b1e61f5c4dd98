// Stand-in for the Grass platform server (see ServerState.cs).
GrassServer.GrassServerApp.Create(args).Run();
