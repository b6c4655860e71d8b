// Stand-in for the .NET Compact Framework's Microsoft.WindowsCE.Forms assembly, which net48 lacks
// and no registry serves. Program.cs only names its namespace and uses none of its members.
namespace Microsoft.WindowsCE.Forms
{
}
