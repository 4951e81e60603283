using System.Reflection;

[assembly: AssemblyTitle("GalvoBexDroid")]
[assembly: AssemblyVersion("1.0.0.0")]
