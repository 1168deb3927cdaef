/*
 * Test helpers that build drawings through the AutoCAD document manager, fill them with layers,
 * materials, blocks and entities, and read the plug-in's non-public fields by reflection. New
 * initialises the plug-in once, closes any open palette and adds the document on the UI thread.
 * The other builders then add objects to that document. Each builder opens its own transaction and
 * commits it before returning the new ObjectId, so a later builder or the plug-in can open what an
 * earlier one made.
 */
using System;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Cysarel.OctaneRender.AutoCADPlugin.Tests
{
    // Builds stand-in drawings the way AutoCAD code does, and reads the plug-in's private state.
    public static class Drawings
    {
        public static Document New()
        {
            // A null configuration is taken to mean the plug-in has not been initialised in this
            // process yet, so only the first test pays for Initialize.
            if (UiManager.GetConfiguration() == null)
            {
                new OctanePlugin().Initialize();
            }
            // the palette of an earlier test is closed first, or it would move to the new drawing (DocumentActivated)
            Document doc = null;
            UiThread.Run(() =>
            {
                UiManager.CloseSetupWindow();
                doc = AcApplication.DocumentManager.Add("acad.dwt");
            });
            // The document is assigned inside the UI-thread lambda, so it is only read once
            // UiThread.Run has returned; units are set to metres for every drawing the tests make.
            doc.Database.Insunits = UnitsValue.Meters;
            return doc;
        }

        public static Document Sample()
        {
            Document doc = New();
            AutoCADHost.SampleDrawing.Build(doc);
            return doc;
        }

        public static ObjectId Layer(Document doc, string name, bool off = false, bool frozen = false)
        {
            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                LayerTable layers = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForWrite);
                // Every test layer gets the same RGB colour (0, 128, 255); only the name and the
                // on/frozen flags vary.
                LayerTableRecord layer = new LayerTableRecord { Name = name, Color = Color.FromRgb(0, 128, 255), IsOff = off, IsFrozen = frozen };
                ObjectId id = layers.Add(layer);
                tr.AddNewlyCreatedDBObject(layer, true);
                tr.Commit();
                return id;
            }
        }

        public static ObjectId Material(Document doc, string name, EntityColor diffuse, string imageFile = null, double translucence = 0)
        {
            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                DBDictionary materials = (DBDictionary)tr.GetObject(doc.Database.MaterialDictionaryId, OpenMode.ForWrite);
                Material material = new Material { Name = name, Translucence = translucence };
                MaterialMap map = new MaterialMap();
                // Without an image the diffuse map stays an empty MaterialMap, so only the colour
                // counts; with one, a file-sourced image texture is blended at 1.0.
                if (imageFile != null)
                {
                    map = new MaterialMap(Source.File, new ImageFileTexture { SourceFileName = imageFile }, 1.0, new Mapper());
                }
                material.Diffuse = new MaterialDiffuseComponent(new MaterialColor(Method.Override, 1.0, diffuse), map);
                ObjectId id = materials.SetAt(name, material);
                tr.AddNewlyCreatedDBObject(material, true);
                tr.Commit();
                return id;
            }
        }

        // appends to model space or to the block given; layer and material Null keep "0" / ByLayer
        public static ObjectId Add(Document doc, Entity entity, ObjectId layer = default(ObjectId), ObjectId material = default(ObjectId), ObjectId block = default(ObjectId))
        {
            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                BlockTable blocks = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForWrite);
                // A Null block id picks model space from the block table; any other id must name a
                // block table record, such as one made by Block.
                BlockTableRecord space = (BlockTableRecord)tr.GetObject(block.IsNull ? blocks[BlockTableRecord.ModelSpace] : block, OpenMode.ForWrite);
                if (!layer.IsNull) entity.LayerId = layer;
                if (!material.IsNull) entity.MaterialId = material;
                ObjectId id = space.AppendEntity(entity);
                tr.AddNewlyCreatedDBObject(entity, true);
                tr.Commit();
                return id;
            }
        }

        public static ObjectId Block(Document doc, string name)
        {
            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                BlockTableRecord record = new BlockTableRecord { Name = name };
                ObjectId id = ((BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForWrite)).Add(record);
                tr.AddNewlyCreatedDBObject(record, true);
                tr.Commit();
                return id;
            }
        }

        /// <summary>
        /// The four corners run counter-clockwise in the z = 0 plane, and the four true flags make
        /// every edge visible; for example Square(1, 2, 3) spans x 1..4 and y 2..5.
        /// </summary>
        public static Face Square(double x, double y, double size)
        {
            return new Face(new Point3d(x, y, 0), new Point3d(x + size, y, 0), new Point3d(x + size, y + size, 0), new Point3d(x, y + size, 0), true, true, true, true);
        }

        /// <summary>
        /// owner may be a Type, to read a static field, or an instance; an unknown field name makes
        /// GetField return null, so the call throws instead of returning a default.
        /// </summary>
        public static T Get<T>(object owner, string field)
        {
            Type type = owner as Type ?? owner.GetType();
            return (T)type.GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static).GetValue(owner is Type ? null : owner);
        }
    }
}
