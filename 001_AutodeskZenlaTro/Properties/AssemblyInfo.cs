using System.Runtime.CompilerServices;

// The tests and the example reach the internal commands and spec check helpers.
[assembly: InternalsVisibleTo("AutodeskZenlaTro.Tests")]
[assembly: InternalsVisibleTo("Plant001Example")]
