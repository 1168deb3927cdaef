/*
 * Tracks the active document's view camera and sun so that changes can be detected and pushed into
 * Octane render nodes. The constructor takes a first snapshot inside a transaction.
 * CameraHasChanged compares the live view, sun, perspective and lens against that snapshot and
 * re-snapshots through UpdateValues whenever something differs. UpdateOctaneCamera then writes the
 * cached fields into the camera and daylight environment nodes of the current render target. The
 * private fields are the shared state, so UpdateOctaneCamera only sees fresh values after one of
 * the other two has run; both of those report exceptions through UiManager instead of throwing.
 */
using System;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.Windows;

using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.GraphicsInterface;


namespace Cysarel.OctaneRender.AutoCADPlugin
{
    public class CameraChangeMonitor
    {
        /// <summary>
        /// Target and direction are stored after the current UCS matrix is applied, the same
        /// transform CameraHasChanged uses, so the two can be compared directly.
        /// </summary>
        private Vector3d m_ViewDirection;
        private Point3d m_TargetPosition;
        /// <summary>
        /// Already in Octane's axes, unlike target and direction, which UpdateOctaneCamera converts
        /// when writing.
        /// </summary>
        private Vector3d m_UpDirection;
        private double m_ViewTwist;
        private bool m_Perspective;
        private double m_LensLengthMillimeters;
        /// <summary>
        /// Stays at (0,0,1) unless a sun is found and switched on.
        /// </summary>
        private Vector3d m_SunDirection;
        private bool m_SunOn;

        public CameraChangeMonitor()
        {
            try {
                // A transaction is needed because UpdateValues opens the viewport and sun by
                // ObjectId.
                Autodesk.AutoCAD.DatabaseServices.Transaction tr = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.TransactionManager.StartTransaction();
                using (tr) {
                    UpdateValues(tr);
                    tr.Commit();
                }
            }
            catch (System.Exception ex) {
                UiManager.DisplayException("CameraChangeMonitor", ex);
            }
        }

        /// <summary>
        /// Re-reads every snapshot field from the current view, the active viewport and its sun. It
        /// relies on the caller's open transaction and leaves committing to the caller.
        /// </summary>
        private void UpdateValues(Autodesk.AutoCAD.DatabaseServices.Transaction tr) 
        {
            // Reset first so that a sun that is off or missing leaves the default direction.
            m_SunDirection = new Vector3d(0.0,0.0,1.0);
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            ViewTableRecord view = doc.Editor.GetCurrentView();
            m_TargetPosition = view.Target.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
            m_ViewDirection = view.ViewDirection.TransformBy(doc.Editor.CurrentUserCoordinateSystem);

            ObjectId viewportId = doc.Editor.ActiveViewportId;
            object o = viewportId.GetObject(OpenMode.ForRead, false);

            ViewportTableRecord viewport = o as ViewportTableRecord;
            // Only set to true below when a valid sun id resolves to a Sun that is on.
            m_SunOn = false;

            // in paper space the active viewport is a Viewport entity
            ObjectId sunId = viewport != null ? viewport.SunId : ((Autodesk.AutoCAD.DatabaseServices.Viewport)o).SunId;
            Autodesk.AutoCAD.DatabaseServices.Sun sun = null;
            if (sunId.IsValid) {
                sun = sunId.GetObject(OpenMode.ForRead, false) as Autodesk.AutoCAD.DatabaseServices.Sun;

                if (sun != null && sun.IsOn) {
                    m_SunDirection = sun.SunDirection;
                    m_SunOn = true;
                }
            }

            m_Perspective = view.PerspectiveEnabled;
            // the y axis of the view's eye coordinates, turned by the view's twist, in Octane's axes
            Vector3d up = Vector3d.YAxis.TransformBy(Matrix3d.Rotation(-view.ViewTwist, m_ViewDirection, m_TargetPosition) * Matrix3d.PlaneToWorld(m_ViewDirection));
            ApiVector convertedUp = HostManager.ConvertAxis(up.X, up.Y, up.Z);
            // The up vector is a rotated unit axis, converted once here.
            m_UpDirection = new Vector3d(convertedUp.x, convertedUp.y, convertedUp.z);
            m_ViewTwist = view.ViewTwist;
            m_LensLengthMillimeters = view.LensLength;

            ((DBObject)o).Dispose();
            // The view returned by GetCurrentView is disposed once its values are copied.
            view.Dispose();
        }

        /// <summary>
        /// Returns true when any tracked value differs from the snapshot. Each detected difference
        /// calls UpdateValues again, so several differences re-read several times. If an exception
        /// is caught, the flag as set so far is returned.
        /// </summary>
        public bool CameraHasChanged() 
        {
            bool cameraChanged = false;

            try {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

                ViewTableRecord view = doc.Editor.GetCurrentView();
                Point3d target = view.Target.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
                Vector3d viewDirection = view.ViewDirection.TransformBy(doc.Editor.CurrentUserCoordinateSystem);

                Autodesk.AutoCAD.DatabaseServices.Transaction tr = doc.TransactionManager.StartTransaction();

                using (tr) {
                    ObjectId viewportId = doc.Editor.ActiveViewportId;
                    object o = viewportId.GetObject(OpenMode.ForRead, false);

                    ViewportTableRecord viewport = o as ViewportTableRecord;
                    // The sun check runs only when the active viewport is one of the two viewport
                    // kinds.
                    if (viewport != null || o is Autodesk.AutoCAD.DatabaseServices.Viewport) {

                        ObjectId sunId = viewport != null ? viewport.SunId : ((Autodesk.AutoCAD.DatabaseServices.Viewport)o).SunId;

                        if (sunId.IsValid) {
                            Autodesk.AutoCAD.DatabaseServices.Sun sun = sunId.GetObject(OpenMode.ForRead, false) as Autodesk.AutoCAD.DatabaseServices.Sun;

                            if ( sun != null ) {
                                if (sun.IsOn) {
                                    // A sun that is on counts as a change if its direction moved
                                    // or the snapshot had it off; for example, off before and on
                                    // now with the same direction is still a change.
                                    if (!m_SunDirection.Equals(sun.SunDirection) || !m_SunOn) {
                                        UpdateValues(tr);
                                        cameraChanged = true;
                                    }
                                } else
                                    if (m_SunOn) {
                                        UpdateValues(tr);
                                        cameraChanged = true;
                                    }
                            }
                        }
                        ((DBObject)o).Dispose();
                    }

                    // Compared against the UCS-transformed values read above; twist is compared as
                    // an exact double.
                    if (m_TargetPosition != target || m_ViewDirection != viewDirection || m_ViewTwist != view.ViewTwist) {
                        UpdateValues(tr);
                        cameraChanged = true;
                    }

                    if (m_Perspective != view.PerspectiveEnabled) {
                        UpdateValues(tr);
                        cameraChanged = true;
                    }

                    if (m_LensLengthMillimeters != view.LensLength) {
                        UpdateValues(tr);
                        cameraChanged = true;
                    }

                    // Only reads happen here; committing just closes the transaction.
                    tr.Commit();
                }

                view.Dispose();
            }
            catch (System.Exception ex) {
                UiManager.DisplayException("CameraHasChanged", ex);
            }

            return cameraChanged;
        }

        /// <summary>
        /// Does nothing unless the Octane viewport is open. Camera nodes are written only while the
        /// camera is not locked, and any node that is missing is skipped. The environment is
        /// handled even when the camera is locked.
        /// </summary>
        public void UpdateOctaneCamera()
        {
            HostManager.SetAnimationButtonsStatus();

            if (UiManager.IsViewportOpen()) {
                Float4 v4 = new Float4();

                if (!UiManager.IsCameraLocked()) {
                    Node octaneCameraNode = RenderManager.GetCurrentRenderTargetNode().GetChildNode("camera");
                    if (octaneCameraNode != null) {
                        Node orthoNode = octaneCameraNode.GetChildNode("orthographic");
                        if (orthoNode != null) {
                            // The orthographic flag is the inverse of perspective: 0 for
                            // perspective views, 1 otherwise.
                            orthoNode.m_NodeValueInt3.x = m_Perspective?0:1;
                            orthoNode.SetOctaneApiNodeValue();
                            orthoNode.SetTreeItemText();
                        }

                        Node targetNode = octaneCameraNode.GetChildNode("target");
                        if (targetNode != null) {
                            // Points are converted to Octane's axes and then multiplied by the
                            // host unit scale.
                            ApiVector converted = HostManager.ConvertAxis(m_TargetPosition.X, m_TargetPosition.Y, m_TargetPosition.Z);
                            v4.x = converted.x * (float)HostManager.UnitScale;
                            v4.y = converted.y * (float)HostManager.UnitScale;
                            v4.z = converted.z * (float)HostManager.UnitScale;
                            targetNode.m_NodeValueFloat4 = v4;
                            targetNode.SetOctaneApiNodeValue();
                            targetNode.SetTreeItemText();
                        }

                        Node posNode = octaneCameraNode.GetChildNode("pos");
                        if (posNode != null) {
                            // The eye sits at the target offset by the view direction vector; for
                            // example, target (0,0,0) and direction (0,0,10) give a position of
                            // (0,0,10) before conversion and scaling.
                            Point3d pos = m_TargetPosition.Add(m_ViewDirection);
                            ApiVector converted = HostManager.ConvertAxis(pos.X, pos.Y, pos.Z);
                            v4.x = converted.x * (float)HostManager.UnitScale;
                            v4.y = converted.y * (float)HostManager.UnitScale;
                            v4.z = converted.z * (float)HostManager.UnitScale;
                            posNode.m_NodeValueFloat4 = v4;
                            posNode.SetOctaneApiNodeValue();
                            posNode.SetTreeItemText();
                        }

                        Node upNode = octaneCameraNode.GetChildNode("up");
                        if (upNode != null) {
                            v4.x = (float)m_UpDirection.X;
                            v4.y = (float)m_UpDirection.Y;
                            v4.z = (float)m_UpDirection.Z;

                            // Normalized before writing; since the up vector comes from a rotated
                            // unit axis, this mostly removes rounding.
                            float length = (float)Math.Sqrt(v4.x * v4.x + v4.y * v4.y + v4.z * v4.z);
                            v4.x = v4.x / length;
                            v4.y = v4.y / length;
                            v4.z = v4.z / length;

                            upNode.m_NodeValueFloat4 = v4;
                            upNode.SetOctaneApiNodeValue();
                            upNode.SetTreeItemText();
                        }
                    }

                }

                Node octaneEnvNode = RenderManager.GetCurrentRenderTargetNode().GetChildNode("environment");
                // The sun is written only into a daylight environment node.
                if (octaneEnvNode != null && octaneEnvNode.m_OctaneApiNodeType == OctaneNodeType.NODETYPE_DAYLIGHTENVIRONMENT) {
                    if (HostManager.HostSunTurnedOn()) {
                        Node sunDirNode = octaneEnvNode.GetChildNode("sundir");
                        if (sunDirNode != null) {

                            // A direction, so it is converted but not unit-scaled.
                            ApiVector converted = HostManager.ConvertAxis(m_SunDirection.X, m_SunDirection.Y, m_SunDirection.Z);

                            v4.x = converted.x;
                            v4.y = converted.y;
                            v4.z = converted.z;

                            sunDirNode.m_NodeValueFloat4 = v4;
                            sunDirNode.SetOctaneApiNodeValue();
                            sunDirNode.SetTreeItemText();

                            Node latitudeNode = sunDirNode.GetChildNode("latitude");
                            if (latitudeNode != null) {
                                // Latitude and longitude are read back from Octane after the
                                // direction is written, and then their tree labels are refreshed.
                                latitudeNode.GetOctaneApiNodeValue();
                                latitudeNode.SetTreeItemText();
                            }

                            Node longitudeNode = sunDirNode.GetChildNode("longitude");
                            if (longitudeNode != null) {
                                longitudeNode.GetOctaneApiNodeValue();
                                longitudeNode.SetTreeItemText();

                            }
                        }
                    } else {
                        // With the host sun off, only the longitude node's current value is pushed
                        // to Octane.
                        Node sunDirNode = octaneEnvNode.GetChildNode("sundir");
                        if (sunDirNode != null) {
                            Node longitudeNode = sunDirNode.GetChildNode("longitude");
                            if (longitudeNode != null) {
                                longitudeNode.SetOctaneApiNodeValue();
                            }
                        }
                    }
                }

                RenderManager.UpdateChangeManager(false);
            }
        }
   }
}
