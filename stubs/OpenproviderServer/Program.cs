// A stand-in for the Openprovider reseller API: start it with --urls https://127.0.0.1:5443 (see README.md).
await OpenproviderServer.ApiServer.Build(args).RunAsync();
