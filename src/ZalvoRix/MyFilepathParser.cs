/*
 * Converts paths between Windows and Linux forms and splits a path into its file name or its
 * folder part, picking the separator from the running operating system; on any other system the
 * two split methods return an empty string.
 */
namespace ZalvoRix;

public class MyFilepathParser()
{
    public string ConvertiFilepath(string path)
    {
        var final = path;
        if (OperatingSystem.IsWindows())
        {
            final = path.Replace('/', '\\');
            // Only prepends "C:" when no drive appears, so "\music\a.mp3" becomes
            // "C:\music\a.mp3" and "D:\music\a.mp3" stays.
            if (!final.Contains(':')) final = "C:" + final;
        }

        if (OperatingSystem.IsLinux())
        {
            final = path.Replace('\\', '/');
            // A path not starting with '/' is taken to begin with a two-character drive, so
            // "C:\music\a.mp3" becomes "/music/a.mp3".
            if (final[0] != '/') final = final.Remove(0, 2);
        }

        return final;
    }

    public string TrimmaPercorsoFile(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            var splittato = path.Split("\\");
            // The last segment is the file name: "C:\music\a.mp3" gives "a.mp3", and a path ending
            // in a separator gives "".
            return splittato[^1];
        }

        if (OperatingSystem.IsLinux())
        {
            var splittato = path.Split("/");
            return splittato[^1];
        }

        return "";
    }

    public string TrimmaFile(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            var splittato = path.Split('\\');
            var finale = "";

            // Every segment but the last is joined back with a trailing separator, so
            // "C:\music\a.mp3" gives "C:\music\" and a path with no separator gives "".
            for (var i = 0; i < splittato.Length - 1; i++) finale += splittato[i] + "\\";

            return finale;
        }

        if (OperatingSystem.IsLinux())
        {
            var splittato = path.Split('/');
            var finale = "";

            for (var i = 0; i < splittato.Length - 1; i++) finale += splittato[i] + "/";

            return finale;
        }


        return "";
    }
}
