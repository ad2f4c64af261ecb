/*
 * Declares two public string constants, a year and a description, in an internal class.
 */
namespace AssemblyDefinition
{
	class LocalDefinition
	{
		public const string copyright_year = "2013";
		public const string description = "DrataTec";
	}
}
