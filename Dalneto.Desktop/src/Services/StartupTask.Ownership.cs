using System.Xml;
using System.Xml.Linq;

namespace Dalneto.Desktop.Services;

internal static partial class StartupTask
{
    // The parts of the task that say whose it is; Task Scheduler may rewrite the rest (defaults,
    // author, dates) and the user may switch the task off.
    private static readonly string[][] Identity =
    [
        ["RegistrationInfo", "Source"], ["Triggers", "LogonTrigger", "UserId"], ["Principals", "Principal", "UserId"],
        ["Actions", "Exec", "Command"], ["Actions", "Exec", "Arguments"], ["Actions", "Exec", "WorkingDirectory"],
    ];

    /// <summary>
    /// Whether a scheduled task is this app's startup task for this user: its only action runs
    /// Welvifen.exe --startup from its own folder, its only triggers are this user's logon, it runs
    /// as this user, and its source is this app's id, each as Xml writes them. User ids may come
    /// back from Task Scheduler as account names.
    /// </summary>
    internal static bool Owned(string taskXml, string userSid)
    {
        XElement task;
        try { task = XElement.Parse(taskXml); }
        catch (XmlException) { return false; }
        if (task.Name != Ns + "Task" || task.Element(Ns + "Actions")?.Elements().Count() != 1
            || task.Element(Ns + "Triggers")?.Elements().All(t => t.Name == Ns + "LogonTrigger") != true)
            return false;
        XElement expected;
        try { expected = XElement.Parse(Xml(task.Element(Ns + "Actions")!.Element(Ns + "Exec")?.Element(Ns + "Command")?.Value ?? "", userSid)); }
        catch (InvalidOperationException) { return false; }
        foreach (var path in Identity)
        {
            var want = At(expected, path).Single().Value;
            var found = At(task, path).ToList();
            if (found.Count == 0 || !found.All(e => path[^1] == "UserId" ? SameUser(e.Value, userSid) : e.Value == want)) return false;
        }
        return true;
    }

    private static IEnumerable<XElement> At(XElement root, string[] path)
        => path.Aggregate((IEnumerable<XElement>)[root], (level, name) => level.Elements(Ns + name));
}
