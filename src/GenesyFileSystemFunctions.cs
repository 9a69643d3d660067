/*
 * File and directory script functions built on System.IO. Every operation that touches the disk
 * first resolves its path through PathFull. Relative paths are therefore taken from the folder of
 * the current context's start document, not from the process working directory. Path helpers other
 * than path.full work on the string alone and do not resolve it.
 */
namespace Genesy.Core;

//---------------------------------------------------------------------------------------
//	GenesyFileSystemFunctions
public static class GenesyFileSystemFunctions
{
	//-----------------------------------------------------------------------------------
	//	DirectoryCreate
	[GenesyFunctionAttribute("directory.create")]
	public static void DirectoryCreate(string path)
	{
		System.IO.Directory.CreateDirectory(PathFull(path));
	}
   
	//-----------------------------------------------------------------------------------
	//	DirectoryExists
	[GenesyFunctionAttribute("directory.exists")]
	public static bool DirectoryExists(string path)
	{
		return System.IO.Directory.Exists(PathFull(path));
	}
   
	//-----------------------------------------------------------------------------------
	//	DirectoryDelete
	[GenesyFunctionAttribute("directory.delete")]
	public static void DirectoryDelete(string path)
	{
		// The recursive flag deletes the directory together with all of its contents.
		System.IO.Directory.Delete(PathFull(path), true);
	}

	//-----------------------------------------------------------------------------------
	//	FileDelete
	[GenesyFunctionAttribute("file.delete")]
	public static void FileDelete(string path)
	{
		System.IO.File.Delete(PathFull(path));
	}
   
	//-----------------------------------------------------------------------------------
	//	FileExists
	[GenesyFunctionAttribute("file.exists")]
	public static bool FileExists(string path)
	{
		return System.IO.File.Exists(PathFull(path));
	}
   
	//-----------------------------------------------------------------------------------
	//	FileCopy
	[GenesyFunctionAttribute("file.copy")]
	public static void FileCopy(string srcPath, string destPath)
	{
		// Overwrite is true, so an existing destination file is replaced.
		System.IO.File.Copy(PathFull(srcPath), PathFull(destPath), true);
	}
   
	//-----------------------------------------------------------------------------------
	//	FileMove
	[GenesyFunctionAttribute("file.move")]
	public static void FileMove(string oldPath, string newPath)
	{
		// The two-argument File.Move does not overwrite, so it throws if the destination already
		// exists.
		System.IO.File.Move(PathFull(oldPath), PathFull(newPath));
	}
   
	//-----------------------------------------------------------------------------------
	//	PathDirectoryName
	[GenesyFunctionAttribute("path.directoryName")]
	public static string PathDirectoryName(string path)
	{
		return System.IO.Path.GetDirectoryName(path);
	}
   
	//-----------------------------------------------------------------------------------
	//	PathFileName
	[GenesyFunctionAttribute("path.fileName")]
	public static string PathFileName(string path, bool withExtension = true)
	{
		// For example, 'a/b.txt' gives 'b.txt', or 'b' when withExtension is false.
		return withExtension ? System.IO.Path.GetFileName(path) : System.IO.Path.GetFileNameWithoutExtension(path);
	}
	
	//-----------------------------------------------------------------------------------
	//	PathFileExtension
	[GenesyFunctionAttribute("path.fileExtension")]
	public static string PathFileExtension(string path)
	{
		return System.IO.Path.GetExtension(path);
	}
	
	//-----------------------------------------------------------------------------------
	//	PathFull
	[GenesyFunctionAttribute("path.full")]
	public static string PathFull(string path)
	{
		// Suppose the start document is /work/main.gen. Then 'out\\x.txt' has its backslashes
		// turned into slashes, is combined with /work and becomes /work/out/x.txt; a rooted path
		// is only normalized.
		if (!System.IO.Path.IsPathRooted(path))
			return System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(GenesyContext.Current.StartDocument.FileName), path.Replace('\\', '/')));
		else
			return System.IO.Path.GetFullPath(path);
	}
}
