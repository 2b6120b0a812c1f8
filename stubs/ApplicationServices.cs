// A stand-in for AutoCAD's managed API (Autodesk.AutoCAD.ApplicationServices): not the host, only what
// the plug-in calls, and the host's own calls that open a drawing.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    /// <summary>The one host behind both Application classes.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        /// <summary>The host release that this stand-in stands for.</summary>
        public static Version Version { get; } = new Version(24, 0);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;

        public static Version Version => Core.Application.Version;
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public sealed class DocumentCollectionEventArgs : EventArgs
    {
    }

    /// <summary>The open drawings.</summary>
    public sealed class DocumentCollection
    {
        private readonly List<Document> documents = new List<Document>();

        public event DocumentCollectionEventHandler DocumentCreated;

        public int Count => documents.Count;

        public Document MdiActiveDocument { get; private set; }

        /// <summary>The host's call: opens a drawing, makes it the active one and raises DocumentCreated.</summary>
        public Document Open(string fileName)
        {
            Document document = new Document(fileName);
            documents.Add(document);
            MdiActiveDocument = document;
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs());
            return document;
        }
    }

    /// <summary>An open drawing; it keeps the strings it is sent, in the order sent.</summary>
    public sealed class Document
    {
        private readonly List<string> sentStrings = new List<string>();

        internal Document(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public IReadOnlyList<string> SentStrings => sentStrings;

        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            sentStrings.Add(command);
        }
    }
}
