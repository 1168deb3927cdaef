// Plain stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.EditorInput), not AutoCAD: the current view, the pickfirst selection and the text window (standard output).
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        Error = -5001,
        OK = 5100
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status)
        {
            Status = status;
        }

        public PromptStatus Status { get; private set; }
    }

    public class PromptSelectionResult : PromptResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) : base(status)
        {
            Value = value;
        }

        public SelectionSet Value { get; private set; }
    }

    public class SelectionSet
    {
        private readonly ObjectId[] m_Ids;

        internal SelectionSet(ObjectId[] ids)
        {
            m_Ids = ids;
        }

        public ObjectId[] GetObjectIds()
        {
            return (ObjectId[])m_Ids.Clone();
        }
    }

    public class Editor
    {
        private readonly Document m_Document;
        private ObjectId[] m_ImpliedSelection = new ObjectId[0];

        internal Editor(Document document)
        {
            m_Document = document;
            CurrentUserCoordinateSystem = Matrix3d.Identity;
        }

        /// <summary>
        /// AutoCAD changes the drawing's current UCS when this is set; this stub's Editor only
        /// stores the matrix and gives it back.
        /// </summary>
        public Matrix3d CurrentUserCoordinateSystem { get; set; }

        // In paper space AutoCAD's active viewport is a Viewport entity, not a ViewportTableRecord.
        public ObjectId ActiveViewportId
        {
            get
            {
                if (m_PaperspaceView && m_PaperspaceViewport == null)
                {
                    m_PaperspaceViewport = new Viewport();
                    m_Document.Database.Add(m_PaperspaceViewport, null);
                }
                return m_PaperspaceView ? m_PaperspaceViewport.Id : m_Document.Database.m_ActiveViewport.Id;
            }
        }

        // A copy of the active viewport's view; its Id is the active viewport's.
        public ViewTableRecord GetCurrentView()
        {
            ViewportTableRecord viewport = m_Document.Database.m_ActiveViewport;
            ViewTableRecord view = new ViewTableRecord();
            view.Target = viewport.Target;
            view.ViewDirection = viewport.ViewDirection;
            view.PerspectiveEnabled = viewport.PerspectiveEnabled;
            view.LensLength = viewport.LensLength;
            view.ViewTwist = viewport.ViewTwist;
            view.IsPaperspaceView = m_PaperspaceView;
            view.m_IdOf = viewport;
            return view;
        }

        public void SetCurrentView(ViewTableRecord value)
        {
            ViewportTableRecord viewport = m_Document.Database.m_ActiveViewport;
            viewport.Target = value.Target;
            viewport.ViewDirection = value.ViewDirection;
            viewport.PerspectiveEnabled = value.PerspectiveEnabled;
            viewport.LensLength = value.LensLength;
            viewport.ViewTwist = value.ViewTwist;
            m_PaperspaceView = value.IsPaperspaceView;
        }

        private bool m_PaperspaceView;
        private Viewport m_PaperspaceViewport;

        public PromptSelectionResult SelectImplied()
        {
            ObjectId[] ids = m_ImpliedSelection.Where(id => !id.IsErased).ToArray();
            return ids.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        public void SetImpliedSelection(ObjectId[] selectedObjects)
        {
            m_ImpliedSelection = (ObjectId[])selectedObjects.Clone();
            m_Document.OnImpliedSelectionChanged();
        }

        public void WriteMessage(string message, params object[] parameter)
        {
            Console.Write(parameter.Length == 0 ? message : string.Format(message, parameter));
        }
    }
}
