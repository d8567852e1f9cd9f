// A stand-in for DralaLin's account and leaderboard server, not the real thing. It listens on
// http://127.0.0.1:5187 unless --urls says otherwise; see ServerApp.Build for its settings.
using DralaLin.AccountServer;

ServerApp.Build(args).Run();
