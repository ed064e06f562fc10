using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("GLightStarter")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyCompany("Lorrira")]
[assembly: AssemblyProduct("GLightStarter")]
[assembly: AssemblyCopyright("")]
[assembly: ComVisible(false)]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
