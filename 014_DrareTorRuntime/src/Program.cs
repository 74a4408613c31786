/*
 * Parses the command line, reads the package, creates the data, logs and security directories,
 * then builds the web application and runs it until it stops. Bad arguments print the message and
 * usage and exit with 2, an unreadable package prints its diagnostics and exits with 1, and a
 * normal stop returns 0. The builder callback sets the listeners from the ';' separated URL list
 * and, when a certificate path is given, loads that PKCS#12 file as the default HTTPS certificate.
 */
using System.Security.Cryptography.X509Certificates;
using DrareTor.ProjectPackaging;
using DrareTor.Runtime;
using DrareTor.Security;
using Microsoft.AspNetCore.Hosting;

// The HMI runtime: serves one package on the configured listeners until stopped.
RuntimeOptions options;
try
{
    options = RuntimeOptions.Parse(args);
}
catch (ArgumentException exception)
{
    Console.Error.WriteLine(exception.Message);
    Console.Error.WriteLine(RuntimeOptions.Usage);
    return 2;
}

RuntimePackageReadResult read = await new RuntimePackageReader().ReadAsync(options.PackagePath);
if (!read.IsSuccess || read.Package is null)
{
    Console.Error.WriteLine($"The package '{options.PackagePath}' could not be read:");
    foreach (string diagnostic in read.Diagnostics)
    {
        Console.Error.WriteLine("  " + diagnostic);
    }

    return 1;
}

Directory.CreateDirectory(options.DataDirectory);
Directory.CreateDirectory(Path.Combine(options.DataDirectory, "logs"));
// --security-directory can point outside the data directory, so this directory is created on its
// own.
Directory.CreateDirectory(options.SecurityDirectory);

RuntimeApplication runtime = await RuntimeHost.CreateApplicationAsync(
    options,
    read.Package,
    builder =>
    {
        builder.WebHost.UseUrls(options.Urls.Split(
            ';',
            StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
        if (options.HttpsCertificatePath is not null)
        {
            // Only trailing CR and LF are trimmed, so a password file ending in a newline still
            // opens the certificate; any other whitespace stays part of the password.
            string? password = options.HttpsCertificatePasswordFile is null
                ? null
                : File.ReadAllText(options.HttpsCertificatePasswordFile).TrimEnd('\r', '\n');
            X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12FromFile(options.HttpsCertificatePath, password);
            builder.WebHost.ConfigureKestrel(kestrel =>
                kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
        }
    });

BootstrapOutcome bootstrap = runtime.Bootstrap;
// Bootstrap states other than Provisioned and Corrupt print nothing here.
switch (bootstrap.State)
{
    case SecurityStoreState.Provisioned:
        Console.WriteLine(
            $"Bootstrap administrator '{bootstrap.UserName}' created; its initial password is in " +
            $"{runtime.Security.Users.BootstrapFilePath}.");
        break;
    case SecurityStoreState.Corrupt:
        Console.Error.WriteLine($"The user store in {options.SecurityDirectory} could not be read: {bootstrap.Error}");
        break;
}

Console.WriteLine(
    $"DrareTor Runtime serving '{read.Package.Manifest.ProjectName}' ({read.Package.Manifest.ContentSha256}) on {options.Urls}.");
await runtime.Application.RunAsync();
return 0;
