// Stand-in for the launcher web API and Steam's OpenID sign-in, for running the launcher and the
// tests without the community's servers. Start: dotnet run --project stubs/LauncherApi -- --urls http://127.0.0.1:5080
RalleVex.Stubs.LauncherApi.LauncherApiStub.Create(args).Run();
