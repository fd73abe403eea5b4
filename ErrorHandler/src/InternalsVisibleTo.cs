using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("ErrorHandler.UnitTests")]
[assembly: InternalsVisibleTo("DynamicLoadManagement")]
