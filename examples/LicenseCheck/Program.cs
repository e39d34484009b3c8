using ControlFileExplorer.Licensing;

// The host application's part: show this PC's request key and licence status, and activate a pasted key.
if (args.Length == 0)
{
    Console.WriteLine("Usage: LicenseCheck <licence file> [licence key]");
    return 1;
}

var manager = new LicenseManager(args[0]);
Console.WriteLine("Activation Request Key: " + manager.ActivationRequestKey);
if (manager.LoadWarning != null)
    Console.WriteLine("Warning: " + manager.LoadWarning);
Console.WriteLine("Status: " + manager.StatusText);

if (args.Length > 1)
{
    manager.TryActivate(args[1], out var message);
    Console.WriteLine(message);
    Console.WriteLine("IsLicensed: " + manager.IsLicensed);
}

return 0;
