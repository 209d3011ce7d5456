using System.Runtime.CompilerServices;

// The tests reach ContentPackReader and the handler's task grading directly.
[assembly: InternalsVisibleTo("MileLix.Tests")]
