// Stand-in servers for Miravex PC Care, for development and tests: the licence/account server
// (LicenceServer.cs, always refuses) and the messaging server (MessagingServer.cs). Both answer
// under the same base address, which product.json's ApiBaseUrl points at.
//
//   dotnet run --project stubs/MiravexPcCare.Stubs -- --urls http://127.0.0.1:5080 --messages messages.json
using Miravex.PcCare.Stubs;

var app = StubServer.Build(args);
app.Run();
