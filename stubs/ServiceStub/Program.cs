// Stand-in for the outside services our clients call; start with `--urls http://127.0.0.1:<port>`.
using ServiceStub;

StubApp.Build(args).Run();
