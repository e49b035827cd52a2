// Stand-in for the TMS server (not the real server): a small ASP.NET Core service on 127.0.0.1 that
// serves the OpenID Connect side the token services call (discovery, key set, jwt-bearer and
// refresh-token grants, revocation) and the pending transactions (transactions.json) with their
// validation. Settings are in appsettings.json, section "TmsServer".
await TmsServer.TmsServerApp.Create(args).RunAsync();
