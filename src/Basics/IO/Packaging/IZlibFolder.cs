using System.IO.Packaging;

namespace Siemens.Automation.Basics.IO.Packaging
{
    /// <summary>Provides a hierarchical interface to access the packages, directories and files.</summary>
    public interface IZlibFolder
    {
        /// <summary>Gets the Name of the folder (dir).</summary>
        string Name { get; }

        /// <summary>Gets the Path of the folder (dir).</summary>
        string Path { get; }

        /// <summary>Gets the parts of the folder (dir).</summary>
        PackagePart[] Parts { get; }

        /// <summary>Gets the subfolders (subdirs) of the folder (dir).</summary>
        IZlibFolder[] Folders { get; }
    }
}
