/*
 * Builds repository paths as plain strings by joining names with a forward slash and putting the
 * root separator in front, so no path library is needed.
 */
using System;

namespace Codice.Test
{
	///<summary>
	///Independant class for quick CM paths manipulation.
	///For use in attributes and functions where the library is not desirable 
	///because of initialization issues.
	/// 
	/// Feel free to add more methods to this class, but DO NOT ADD any dependancy
	/// on other classes, all path is handled at the string level.
	///</summary>
	public static class CmPath
	{
		public const char CM_SEP_CHAR = '/';
		public const string CM_SEP = "/";
		public const string ROOT_DIR = "/";

	    public static string BuildCmPath(params string[] names)
	    {
	        if (names == null || names.Length == 0)
	            return ROOT_DIR;

	        // For example, ("src", "main.cs") joins to "src/main.cs", and the result is
	        // "/src/main.cs".
	        string path = String.Join(CM_SEP, names);
	        return ROOT_DIR + path;
	    }
	}
}
