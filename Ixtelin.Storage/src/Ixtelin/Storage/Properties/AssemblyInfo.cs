using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Ixtelin.Tests")]
