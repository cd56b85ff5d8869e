// A plain stand-in for the phone's host and screen, not a MAUI platform: the way to start the phone
// app on a machine without the MAUI workload. It builds the app as MauiProgram does, opens its window
// as a host would, prints the current page's visible text and takes typed commands:
//   type <placeholder>: <text>   fill the entry or editor whose placeholder starts so
//   tap <text>                   tap the button, or the label that takes a tap, with that text
//                                (a text that stands more than once is printed, and tapped, as "<text> #n")
//   back                         leave the current page
//   quit
using BelroRen.Mobile;
using BelroRen.Stubs.MobileHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;

var loop = new HostLoop();
SynchronizationContext.SetSynchronizationContext(loop);
DispatcherProvider.SetCurrent(new HostDispatcherProvider(loop));

var mauiApp = MauiProgram.CreateMauiApp();
var window = mauiApp.Services.GetRequiredService<IApplication>()
    .CreateWindow(new ActivationState(new MauiContext(mauiApp.Services)));
var screen = new HostScreen((Window)window);
window.Created();
window.Activated();
loop.RunUntilSettled();
Console.WriteLine(screen.Render());

while (Console.ReadLine() is { } line && line.Trim() != "quit")
{
    var message = screen.Execute(line.Trim());
    loop.RunUntilSettled();
    Console.WriteLine(message ?? screen.Render());
}
