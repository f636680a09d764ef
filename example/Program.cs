// Делает то, что при запуске делает Revit 2024: читает манифест .addin, загружает надстройку,
// вызывает OnStartup, один раз Idling и OnShutdown, печатает результаты и журнал загрузки.
using System;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;

// Without an argument, the manifest is looked up in the Debug net48 build output, relative to the
// current directory.
var manifest = args.Length > 0 ? args[0] : Path.Combine("src", "bin", "Debug", "net48", "RenbeRia_2024.addin");
var addIn = XElement.Load(manifest).Element("AddIn");
// The Assembly element is taken relative to the manifest's own folder, not the working directory.
var assemblyPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifest)), addIn.Element("Assembly").Value);
var className = addIn.Element("FullClassName").Value;
Console.WriteLine($"Манифест: {manifest}, сборка {assemblyPath}, класс {className}");

// Passing true makes GetType throw when the class is missing. The cast throws if the class does
// not implement IExternalApplication.
var application = (IExternalApplication)Activator.CreateInstance(Assembly.LoadFrom(assemblyPath).GetType(className, true));
var uiApplication = new UIApplication(new Application("2024", LanguageType.English_USA));
var controlledApplication = new UIControlledApplication(uiApplication);

Console.WriteLine($"OnStartup: {application.OnStartup(controlledApplication)}");
// One Idling pass runs the handlers that OnStartup attached to Idling, before shutdown is called.
uiApplication.RaiseIdling();
Console.WriteLine("Idling: выполнено");
Console.WriteLine($"OnShutdown: {application.OnShutdown(controlledApplication)}");

// The startup log is read from the ModPlus user data folder after the run finishes, so it holds
// the entries written during startup and idling.
var log = Path.Combine(ModPlusAPI.Constants.UserDataDirectory, "Logs", "RevitStartup.log");
Console.WriteLine($"Журнал загрузки ({log}):");
Console.WriteLine(File.Exists(log) ? File.ReadAllText(log) : "нет");
