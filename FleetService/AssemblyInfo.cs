using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("WalkieFleetService")]
[assembly: AssemblyDescription("Walkie Fleet service component")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("Contoso Ltd.")]
[assembly: AssemblyProduct("Walkie Fleet")]
[assembly: AssemblyCopyright("Copyright 2019 by Contoso Ltd.")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]
[assembly: CLSCompliant(true)]


[assembly: ComVisible(false)]
[assembly: AssemblyVersion("5.7.5.2")]
[assembly: AssemblyFileVersion("5.7.5.2")]
