// Stand-in for the agent's cloud server, started on 127.0.0.1 (see README).
CloudServer.CloudServerApp.Create(args).Run();
