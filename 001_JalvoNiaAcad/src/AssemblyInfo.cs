using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("JalvoNia.Tests")]
