// Plain stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.ApplicationServices), not AutoCAD: the open drawings and the main window.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public class Application
    {
        private static readonly DocumentCollection s_DocumentManager = new DocumentCollection();

        protected Application()
        {
        }

        public static DocumentCollection DocumentManager
        {
            get { return s_DocumentManager; }
        }

        // The host's main form: the first form the process opened.
        public static Windows.Window MainWindow
        {
            get
            {
                System.Windows.Forms.FormCollection forms = System.Windows.Forms.Application.OpenForms;
                return new Windows.Window(forms.Count > 0 ? forms[0] : null);
            }
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public abstract class Application : Core.Application
    {
    }

    public class TransactionManager : DatabaseServices.TransactionManager
    {
        internal TransactionManager()
        {
        }
    }

    public class Document : DisposableWrapper
    {
        internal Document(string name, Database database)
        {
            Name = name;
            Database = database;
            TransactionManager = new TransactionManager();
            database.m_TransactionManager = TransactionManager;
            Editor = new Editor(this);
        }

        public event EventHandler ImpliedSelectionChanged;

        public string Name { get; private set; }
        public Database Database { get; private set; }
        public Editor Editor { get; private set; }
        public TransactionManager TransactionManager { get; private set; }

        public DocumentLock LockDocument()
        {
            return new DocumentLock();
        }

        internal void OnImpliedSelectionChanged()
        {
            if (ImpliedSelectionChanged != null)
            {
                ImpliedSelectionChanged(this, EventArgs.Empty);
            }
        }
    }

    // Nothing else edits the in-memory drawing, so the lock has nothing to hold.
    public sealed class DocumentLock : IDisposable
    {
        internal DocumentLock()
        {
        }

        public void Dispose()
        {
        }
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; private set; }
    }

    public class DocumentCollection : IEnumerable<Document>
    {
        private readonly List<Document> m_Documents = new List<Document>();

        internal DocumentCollection()
        {
        }

        private Document m_MdiActiveDocument;

        // Raised, as AutoCAD does, when another drawing becomes the active one (a tab switch, a new drawing).
        public event DocumentCollectionEventHandler DocumentActivated;

        public Document MdiActiveDocument
        {
            get { return m_MdiActiveDocument; }
            set
            {
                if (value != m_MdiActiveDocument)
                {
                    m_MdiActiveDocument = value;
                    if (DocumentActivated != null)
                    {
                        DocumentActivated(this, new DocumentCollectionEventArgs(value));
                    }
                }
            }
        }

        public int Count
        {
            get { return m_Documents.Count; }
        }

        // A new, empty drawing (model space, layer "0", the default materials, an active viewport) that becomes the active one.
        public Document Add(string templateFileName)
        {
            // The templateFileName argument is ignored and the drawing is always built empty,
            // whereas AutoCAD starts the new drawing from the named template file.
            Database database = new Database(true, false);
            Document document = new Document("Drawing" + (m_Documents.Count + 1) + ".dwg", database);
            database.Filename = document.Name;
            m_Documents.Add(document);
            MdiActiveDocument = document;
            return document;
        }

        public IEnumerator<Document> GetEnumerator()
        {
            return m_Documents.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
