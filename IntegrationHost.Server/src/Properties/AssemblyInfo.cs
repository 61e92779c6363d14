using System.Runtime.CompilerServices;

// The tests call what the controllers call after the licence check.
[assembly: InternalsVisibleTo("DravaZo.Tests")]
