// Replacement for AssimpNet (not served): AssimpContext, which imports a file with libassimp5's aiImportFile and copies the scene into managed objects.
using System.Runtime.InteropServices;

namespace Assimp;

public class AssimpContext : IDisposable
{
    /// <summary>Imports the file, copies the whole scene and releases the native one.</summary>
    public unsafe Scene ImportFile(string file, PostProcessSteps postProcessFlags)
    {
        Native.AiScene* native = Native.aiImportFile(file, (uint)postProcessFlags);
        if (native == null)
            throw new Exception($"Error importing file \"{file}\": {Marshal.PtrToStringUTF8(Native.aiGetErrorString())}");
        try
        {
            return new Scene(native);
        }
        finally
        {
            Native.aiReleaseImport(native);
        }
    }

    /// <summary>Imported scenes are managed copies, so the context holds nothing native.</summary>
    public void Dispose()
    {
    }
}
