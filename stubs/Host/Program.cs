// The host example's start (README.md, "Start the host example"): StandInHost builds, installs and seeds it.
using Microsoft.Extensions.Hosting;

await using var app = await Stubs.Host.StandInHost.StartAsync(args);
await app.WaitForShutdownAsync();
