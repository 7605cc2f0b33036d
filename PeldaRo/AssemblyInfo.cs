using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Wallpip.Tests")]
