using System.Runtime.InteropServices;

// Rhino identifies a plug-in assembly by this id.
[assembly: Guid("5b8e3f2a-7c41-4d9e-a6b0-2f13c8d94e71")]
