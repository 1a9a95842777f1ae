// Stand-in for the LMS API. Start: dotnet run --project stubs/LmsServer -- --urls http://127.0.0.1:5080
LmsServer.LmsServerApp.Build(args).Run();
