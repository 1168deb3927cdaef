/*
 * AutoCAD calls Initialize when the plug-in loads, which sets up UiManager and subscribes to
 * document activation. The OCTANE command closes the setup window and clears views and materials
 * when HostManager.CurrentDocumentHasChanged reports true, then shows the setup form and hooks
 * BeginSave once per database. Activating another drawing while the setup window is open reruns
 * the command. Saving writes Octane data into the drawing only under the checks in
 * Database_BeginSave.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Cysarel.OctaneRender.AutoCADPlugin
{
    // The start: AutoCAD initialises the plug-in and runs its OCTANE command.
    public class OctanePlugin : IExtensionApplication
    {
        /// <summary>
        /// Records each database whose BeginSave is already hooked, so rerunning the command never
        /// attaches the handler twice.
        /// </summary>
        private static List<Database> m_SaveMonitoredDatabases = new List<Database>();

        public void Initialize()
        {
            UiManager.Init();
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated += new DocumentCollectionEventHandler(DocumentManager_DocumentActivated);
        }

        public void Terminate()
        {
        }

        [CommandMethod("OCTANE")]
        public static void OctaneCommand()
        {
            try
            {
                // The reset happens before ShowSetupForm, so the form opens with no views or
                // materials left from another drawing.
                if (HostManager.CurrentDocumentHasChanged())
                {
                    UiManager.CloseSetupWindow();
                    ViewManager.ClearAllViews();
                    MaterialManager.ClearAllMaterials();
                }
                UiManager.ShowSetupForm();

                Database database = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                if (!m_SaveMonitoredDatabases.Contains(database))
                {
                    m_SaveMonitoredDatabases.Add(database);
                    database.BeginSave += new DatabaseIOEventHandler(Database_BeginSave);
                }
            }
            catch (System.Exception ex)
            {
                UiManager.DisplayException("OctaneCommand", ex);
            }
        }

        // another open drawing became the active one: the open palette moves to it, as OCTANE does for a changed drawing
        private static void DocumentManager_DocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
            if (UiManager.IsSetupWindowOpen() && HostManager.CurrentDocumentHasChanged())
            {
                OctaneCommand();
            }
        }

        private static void Database_BeginSave(object sender, DatabaseIOEventArgs e)
        {
            // Data is written only when a default render target node exists, the drawing hasn't
            // changed, and the database being saved is the active document's, not another open
            // drawing's.
            if (ViewManager.m_DefaultRenderTargetNode != null && !HostManager.CurrentDocumentHasChanged() &&
                sender == Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database)
            {
                HostManager.SaveAllOctaneInfoToSceneSaveData();
            }
        }
    }
}
