// 替身：应用服务器的本地替代品（stand-in），按 shared/API.md 的协议在本机回答 App 的请求。
// 启动：dotnet run --project stubs/TheoryServer -- --urls http://127.0.0.1:5080 [--data 目录]
TheoryServer.StubServer.Build(args).Run();
