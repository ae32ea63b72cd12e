// Stand-in for AutoCAD's managed API (Autodesk.AutoCAD.ApplicationServices), written from the project's callers:
// the host's documents, their events and locks, command execution and preferences. Not AutoCAD.
using System;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        /// <summary>Read late-bound (dynamic), as the host's own preferences object is.</summary>
        public static object Preferences { get; } = new Preferences();
    }

    public class Preferences
    {
        public PreferencesProfiles Profiles { get; } = new PreferencesProfiles();
    }

    public class PreferencesProfiles
    {
        public string ActiveProfile { get; set; } = "<<Unnamed Profile>>";
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; internal set; }
        public event DocumentCollectionEventHandler DocumentActivated;
        // The stand-in closes no drawing, so neither this nor Document.CloseWillStart is ever raised.
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;

        /// <summary>
        /// Opens a new drawing and makes it the active one; then the host is idle. The stand-in reads no template:
        /// the drawing has layer "0" and model space, and no file name until saved (it is never saved).
        /// </summary>
        public Document Add(string templateFileName)
        {
            var doc = new Document(this);
            MdiActiveDocument = doc;
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            Core.Application.RaiseIdle();
            return doc;
        }
    }

    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs() { }
    }

    /// <summary>The stand-in runs one user on one thread, so a lock only marks the scope it is held in.</summary>
    public sealed class DocumentLock : IDisposable
    {
        internal DocumentLock() { }
        public void Dispose() { }
    }

    public class Document
    {
        private readonly DocumentCollection owner;

        internal Document(DocumentCollection owner)
        {
            this.owner = owner;
            Database = new Database();
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }
        public TransactionManager TransactionManager => Database.TransactionManager;
        public event CommandEventHandler CommandEnded;
        public event EventHandler CloseWillStart;

        public DocumentLock LockDocument() => new DocumentLock();

        /// <summary>
        /// Runs each word of the string as a command: a [CommandMethod] of that name in a class that a loaded assembly
        /// names with [CommandClass], on a new instance of the class. CommandEnded follows each command, and the host
        /// is idle at the end. The stand-in has no command line: a word that names no command is skipped, nothing is
        /// echoed, and commands take their prompts' answers from the Editor's queue.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            if (activate) owner.MdiActiveDocument = this;
            foreach (var word in command.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var method = AppDomain.CurrentDomain.GetAssemblies()
                    .SelectMany(a => a.GetCustomAttributes<CommandClassAttribute>())
                    .SelectMany(c => c.Type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                    .FirstOrDefault(m => m.GetCustomAttributes<CommandMethodAttribute>().Any(c => string.Equals(c.GlobalName, word, StringComparison.OrdinalIgnoreCase)));
                if (method == null) continue;
                method.Invoke(method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType), null);
                CommandEnded?.Invoke(this, new CommandEventArgs());
            }
            Core.Application.RaiseIdle();
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        /// <summary>Raised when the stand-in host has nothing left to do: after opening a drawing or running commands.</summary>
        public static event EventHandler Idle;

        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }
}
