// Starts the stand-ins of StubServer on the addresses given with --urls, or, with "sign", signs an
// update notice as the update publisher would.
using SelbeNor.Stubs;

if (args.FirstOrDefault() == "sign") return UpdateSigner.Run(args[1..]);
var app = StubServer.Build(args);
app.Run();
return 0;
