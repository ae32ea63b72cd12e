/*
 * Wraps common AutoCAD .NET tasks: prompting for integers, points and selections, finding objects
 * by layer, type or handle, creating layers and model-space entities, reading vertex positions,
 * and storing typed data in Xrecords under an object's extension dictionary. ResultBufferManager
 * packs ints, bools, longs, strings, doubles and handles into a ResultBuffer by position and reads
 * them back after checking each type code. AT.AddXRecordAt stores such a buffer under a key, and
 * AT.GetXRecordAt returns it wrapped in a new manager. Every database helper works inside a
 * Transaction the caller supplies, so opened or created objects are valid only while it lives, and
 * changes persist only if the caller commits it. Prompt helpers return true only for
 * PromptStatus.OK.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace AcadTools
{

    /// <summary>
    /// Writes and reads values by position in one ResultBuffer, so a reader must ask for the same
    /// index and kind in the order the writer added them.
    /// </summary>
    public class ResultBufferManager
    {
        /// <summary>
        /// Shared by every Add and Get call; Clear swaps in a new empty buffer rather than emptying
        /// this one.
        /// </summary>
        public ResultBuffer resultBuffer;

        public ResultBufferManager()
        {
            Clear();
        }
        /// <summary>
        /// Keeps the given reference, so later Add calls append to the caller's buffer rather than
        /// to a separate one.
        /// </summary>
        public ResultBufferManager(ResultBuffer rb)
        {
            resultBuffer = rb;
        }
        public void Clear()
        {
            resultBuffer = new ResultBuffer();
        }
        public void AddInt(int v)
        {
            resultBuffer.Add(new TypedValue((int)DxfCode.Int32, v));
        }
        /// <summary>
        /// Booleans go in as Int32 0 or 1, so GetInt can also read them and GetType reports them as
        /// Int32, the same as plain ints.
        /// </summary>
        public void AddBool(bool v)
        {
            if (v)
                resultBuffer.Add(new TypedValue((int)DxfCode.Int32, 1));
            else
                resultBuffer.Add(new TypedValue((int)DxfCode.Int32, 0));
        }
        public void AddLong(long v)
        {
            resultBuffer.Add(new TypedValue((int)DxfCode.Int64, v));
        }
        public void AddString(string s)
        {
            resultBuffer.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, s));
        }
        public void AddDouble(double v)
        {
            resultBuffer.Add(new TypedValue((int)DxfCode.Real, v));
        }
        /// <summary>
        /// Only the numeric handle value is stored, under the same Int64 code as AddLong, so
        /// GetLong and GetHandle can read each other's entries.
        /// </summary>
        public void AddHandle(Handle handle)
        {
            resultBuffer.Add(new TypedValue((int)DxfCode.Int64, handle.Value));
        }
        /// <summary>
        /// Each getter takes a zero-based position; an index past the end throws from the array
        /// access, while a wrong type code gives false with a default out value.
        /// </summary>
        public bool GetInt(int i, out int v)
        {
            TypedValue[] values = resultBuffer.AsArray();
            if (values[i].TypeCode == (int)DxfCode.Int32)
            {
                v = (int)values[i].Value;
                return true;
            }
            else
            {
                v = 0;
                return false;
            }

        }
        public bool GetBool(int i, out bool v)
        {
            TypedValue[] values = resultBuffer.AsArray();
            if (values[i].TypeCode == (int)DxfCode.Int32)
            {
                int storedValue = (int)values[i].Value;
                // Only a stored 1 maps to true; any other Int32, for example 2, yields false while
                // the method still returns true.
                if (storedValue == 1) v = true;
                else
                    v = false;
                return true;
            }
            else
            {
                v = false;
                return false;
            }

        }
        public bool GetLong(int i, out long v)
        {
            TypedValue[] values = resultBuffer.AsArray();
            if (values[i].TypeCode == (int)DxfCode.Int64)
            {
                v = (long)values[i].Value;
                return true;
            }
            else
            {
                v = 0L;
                return false;
            }

        }
        public bool GetString(int i, out string v)
        {
            TypedValue[] values = resultBuffer.AsArray();
            if (values[i].TypeCode == (int)DxfCode.ExtendedDataAsciiString)
            {
                v = (string)values[i].Value;
                return true;
            }
            else
            {
                v = "";
                return false;
            }
        }
        public bool GetDouble(int i, out double v)
        {
            TypedValue[] values = resultBuffer.AsArray();
            if (values[i].TypeCode == (int)DxfCode.Real)
            {
                v = (double)values[i].Value;
                return true;
            }
            else
            {
                v = 0;
                return false;
            }
        }
        public bool GetHandle(int i, out Handle handle)
        {
            TypedValue[] values = resultBuffer.AsArray();
            if (values[i].TypeCode == (int)DxfCode.Int64)
            {
                // Convert.ToInt64 turns the boxed long back into the number a Handle is built
                // from, as written by AddHandle.
                long handleValue = Convert.ToInt64(values[i].Value);
                handle = new Handle(handleValue);
                return true;
            }
            else
            {
                handle = new Handle();
                return false;
            }
        }

        /// <summary>
        /// Lets a caller check the code before choosing a getter; note that int and bool both show
        /// Int32, and long and handle both show Int64.
        /// </summary>
        public int GetType(int i)
        {
            TypedValue[] values = resultBuffer.AsArray();
            return values[i].TypeCode;

        }
    }


    /// <summary>
    /// Static helpers that take the Editor, Database or Transaction from the caller and never start
    /// or commit a transaction themselves.
    /// </summary>
    public static class AT
    {

        public static List<string> GetDirectLayers(Transaction acTrans, Database acDb)
        {
            var LayersList = new List<string>();
            using (var acLyrTbl = (LayerTable)acTrans.GetObject(acDb.LayerTableId, OpenMode.ForRead))
            {
                foreach (ObjectId layerId in acLyrTbl)
                {
                    var acLyrTblRec = (LayerTableRecord)acTrans.GetObject(layerId, OpenMode.ForRead);
                    // Layer names containing a pipe are the form AutoCAD gives layers that come in
                    // through external references, so only the drawing's own layers are listed.
                    if (acLyrTblRec != null && !acLyrTblRec.IsDisposed && !acLyrTblRec.IsErased && !acLyrTblRec.Name.Contains("|"))
                        LayersList.Add(acLyrTblRec.Name);
                }
            }
            return LayersList;
        }


        /// <summary>
        /// The out value is copied from the result whatever the status, so it is meaningful only
        /// when the method returns true.
        /// </summary>
        public static bool GetInteger(Editor acEditor, string texto, out int valor, int defaultValue = 0)
        {
            var PIO = new PromptIntegerOptions(texto);
            PIO.DefaultValue = defaultValue;
            PromptIntegerResult PIR = acEditor.GetInteger(PIO);
            valor = PIR.Value;
            return PIR.Status == PromptStatus.OK;
        }

        public static bool GetPoint(Editor acEditor, string texto, out Point3d punto)
        {
            var PPO = new PromptPointOptions(texto);
            // With AllowNone, pressing Enter ends the prompt with status None, which this method
            // reports as false.
            PPO.AllowNone = true;
            PromptPointResult PPR = acEditor.GetPoint(PPO);
            punto = PPR.Value;
            return PPR.Status == PromptStatus.OK;
        }
        public static bool GetPoint(Editor acEditor, string texto, out Point3d punto, Point3d puntoBase)
        {
            var PPO = new PromptPointOptions(texto);
            PPO.AllowNone = true;
            // The base point plus UseDashedLine makes AutoCAD draw a dashed rubber-band line from
            // it to the cursor while picking.
            PPO.BasePoint = puntoBase;
            PPO.UseBasePoint = true;
            PPO.UseDashedLine = true;
            PromptPointResult PPR = acEditor.GetPoint(PPO);
            punto = PPR.Value;
            return PPR.Status == PromptStatus.OK;
        }
        public static bool GetEntity(Editor acEditor, string texto, out ObjectId entidad)
        {
            var POE = new PromptEntityOptions(texto);
            PromptEntityResult PER = acEditor.GetEntity(POE);
            entidad = PER.ObjectId;
            return PER.Status == PromptStatus.OK;
        }
        public static bool GetEntities(Editor acEditor, string texto, out ObjectId[] entidades)
        {
            var PSO = new PromptSelectionOptions();
            PSO.MessageForAdding = texto;
            PromptSelectionResult PSR = acEditor.GetSelection(PSO);
            // Any status other than OK, such as a cancelled selection, leaves an empty array so
            // the caller can still iterate safely.
            if (PSR.Status == PromptStatus.OK)
                entidades = PSR.Value.GetObjectIds();
            else
                entidades = new ObjectId[0];

            return PSR.Status == PromptStatus.OK;


        }

        public static bool GetAllEntitiesInLayer(Editor acEditor, string capa, out ObjectId[] entidades)
        {
            // Filters on the layer-name code, so only entities whose own layer equals capa are
            // returned.
            var TV = new TypedValue[] { new TypedValue((int)DxfCode.LayerName, capa) };
            var SF = new SelectionFilter(TV);

            // SelectAll scans the whole drawing without asking the user to pick anything.
            PromptSelectionResult PSR = acEditor.SelectAll(SF);
            if (PSR.Status == PromptStatus.OK)
            {
                entidades = PSR.Value.GetObjectIds();
                return true;
            }
            else
            {
                entidades = new ObjectId[0];
                return false;
            }

        }

        /// <summary>
        /// Returns a list instead of a bool, so a failed or empty selection shows up as an empty
        /// list.
        /// </summary>
        public static IEnumerable<ObjectId> GetAllEntitiesOfType(Document acDoc, string type)
        {
            var entidades = new List<ObjectId>();
            // The Start code matches the entity type name, which AutoCAD stores in upper case; for
            // example "line" becomes "LINE" and matches Line entities.
            var TV = new TypedValue[] { new TypedValue((int)DxfCode.Start, type.ToUpper()) };
            var SF = new SelectionFilter(TV);

            PromptSelectionResult PSR = acDoc.Editor.SelectAll(SF);
            if (PSR.Status == PromptStatus.OK)
            {
                entidades = PSR.Value.GetObjectIds().ToList();
            }
            return entidades;
        }

        public static bool GetAllEntities(Editor acEditor, out ObjectId[] entidades)
        {
            PromptSelectionResult PSR = acEditor.SelectAll();
            if (PSR.Status == PromptStatus.OK)
            {
                entidades = PSR.Value.GetObjectIds();
                return true;
            }
            else
            {
                entidades = new ObjectId[0];
                return false;
            }

        }
        /// <summary>
        /// Opens each id for read in the given transaction; an id that does not refer to an Entity
        /// makes the cast throw.
        /// </summary>
        public static List<Entity> GetEntitiesFromIds(Transaction acTrans, ObjectId[] entidades)
        {
            var entities = new List<Entity>();
            foreach (var entId in entidades)
            {
                var ent = (Entity)acTrans.GetObject(entId, OpenMode.ForRead);
                entities.Add(ent);
            }
            return entities;
        }
        /// <summary>
        /// Throws if the handle does not exist in acDb; the id of an erased object is returned, with
        /// IsErased set.
        /// </summary>
        public static ObjectId GetIdFromHandle(Database acDb, Handle handle)
        {
            return acDb.GetObjectId(false, handle, 0);
        }
        public static Entity GetEntityFromHandle(Transaction acTrans, Database acDb, Handle handle, bool write = false)
        {
            // Because of the as cast, a handle that names a non-entity object, such as a layer
            // record, yields null instead of throwing.
            return acTrans.GetObject(GetIdFromHandle(acDb, handle), write ? OpenMode.ForWrite : OpenMode.ForRead) as Entity;

        }
        /// <summary>
        /// A name already in the table leaves the table untouched; the table is only upgraded to
        /// write when a new record is needed.
        /// </summary>
        public static void CreateLayer(Transaction acTrans, Database acDb, string layer)
        {
            var acLyrTbl = acTrans.GetObject(acDb.LayerTableId, OpenMode.ForRead) as LayerTable;
            if (!acLyrTbl.Has(layer))
            {
                acLyrTbl.UpgradeOpen();
                var acLyrTblRec = new LayerTableRecord();
                acLyrTblRec.Name = layer;
                acLyrTbl.Add(acLyrTblRec);

                // Registering the new record with the transaction after adding it to the table
                // ties its lifetime to that transaction.
                acTrans.AddNewlyCreatedDBObject(acLyrTblRec, true);
            }
        }
        public static Circle CreateCircle(Transaction acTrans, Point3d center, double radius, BlockTableRecord btr)
        {
            // Using Vector3d.ZAxis as the normal places the circle in a plane parallel to the
            // world XY plane, passing through center.
            var circle = new Circle(center, Vector3d.ZAxis, radius);
            btr.AppendEntity(circle);
            acTrans.AddNewlyCreatedDBObject(circle, true);
            return circle;
        }
        /// <summary>
        /// Opens model space for write and delegates to the overload that takes a BlockTableRecord.
        /// </summary>
        public static Circle CreateCircle(Transaction acTrans, Database acDb, Point3d center, double radius)
        {
            using (var acBlkTbl = (BlockTable)acTrans.GetObject(acDb.BlockTableId, OpenMode.ForRead))
            using (var acBlkTblRec = (BlockTableRecord)acTrans.GetObject(
                acBlkTbl[BlockTableRecord.ModelSpace],
                OpenMode.ForWrite))
            {
                return CreateCircle(acTrans, center, radius, acBlkTblRec);
            }
        }

        /// <summary>
        /// The entity must be new and not yet in a database; it is appended to the owner first and
        /// then registered with the transaction.
        /// </summary>
        public static void AddEntityToDB(Transaction acTrans, Entity ent, BlockTableRecord btr)
        {
            btr.AppendEntity(ent);
            acTrans.AddNewlyCreatedDBObject(ent, true);
        }
        public static void AddEntityToDB(Transaction acTrans, Database acDb, Entity ent)
        {
            using (var acBlkTbl = (BlockTable)acTrans.GetObject(acDb.BlockTableId, OpenMode.ForRead))
            using (var acBlkTblRec = (BlockTableRecord)acTrans.GetObject(
                acBlkTbl[BlockTableRecord.ModelSpace],
                OpenMode.ForWrite))
            {
                AddEntityToDB(acTrans, ent, acBlkTblRec);

            }
        }
        public static bool LayerExists(Transaction acTrans, Database acDb, string layer)
        {
            var acLyrTbl = acTrans.GetObject(acDb.LayerTableId, OpenMode.ForRead) as LayerTable;
            return acLyrTbl.Has(layer);
        }
        /// <summary>
        /// Line gives two points, lightweight polylines give one point per vertex, and 2D and 3D
        /// polylines are read by opening each vertex object; any other entity gives an empty list.
        /// </summary>
        public static List<Point3d> GetPointsOfPolyline(Transaction acTrans, Entity ent)
        {
            var vertPos = new List<Point3d>();
            if (ent is Line)
            {
                var line = (Line)ent;
                vertPos.Add(line.StartPoint);
                vertPos.Add(line.EndPoint);
            }
            if (ent is Polyline)
            {
                var pl = (Polyline)ent;
                // Only vertex positions are collected, so an arc segment of a polyline adds just
                // its end vertices, not points along the arc.
                for (var i = 0; i < pl.NumberOfVertices; i++)
                    vertPos.Add(pl.GetPoint3dAt(i));
            }
            if (ent is Polyline2d)
            {
                var pl2d = (Polyline2d)ent;
                foreach (ObjectId vertId in pl2d)
                {
                    var curVert = (Vertex2d)acTrans.GetObject(vertId, OpenMode.ForRead);
                    vertPos.Add(curVert.Position);
                }
            }
            if (ent is Polyline3d)
            {
                var pl3d = (Polyline3d)ent;
                foreach (ObjectId vertId in pl3d)
                {
                    var curVert = (PolylineVertex3d)acTrans.GetObject(vertId, OpenMode.ForRead);
                    vertPos.Add(curVert.Position);
                }
            }
            return vertPos;
        }
        /// <summary>
        /// Opens the owner for write because creating an extension dictionary changes the object
        /// itself.
        /// </summary>
        public static void AddXRecordAt(Transaction acTrans, ObjectId objId, ResultBuffer rb, string setAt)
        {
            var o = acTrans.GetObject(objId, OpenMode.ForWrite);
            var extensionDictionaryId = o.ExtensionDictionary;
            if (extensionDictionaryId == ObjectId.Null)
            {
                o.CreateExtensionDictionary();
                extensionDictionaryId = o.ExtensionDictionary;
            }
            var dict = acTrans.GetObject(extensionDictionaryId, OpenMode.ForWrite) as DBDictionary;
            var xRecord = new Xrecord();
            xRecord.Data = rb;
            // SetAt replaces any entry already stored under the same key, so calling this twice
            // with one key keeps only the latest record.
            dict.SetAt(setAt, xRecord);
            // The Xrecord is registered with the transaction after SetAt, once the dictionary owns
            // it.
            acTrans.AddNewlyCreatedDBObject(xRecord, true);
        }

        /// <summary>
        /// On any miss, such as no dictionary, no key, or an entry that is not an Xrecord, the out
        /// manager is a new empty one, so it is never null.
        /// </summary>
        public static bool GetXRecordAt(Transaction acTrans, ObjectId objId, string getAt, out ResultBufferManager resultBufferManager)
        {
            var o = acTrans.GetObject(objId, OpenMode.ForRead);
            var extensionDictionaryId = o.ExtensionDictionary;
            if (extensionDictionaryId != ObjectId.Null)
            {
                var dict = acTrans.GetObject(extensionDictionaryId, OpenMode.ForRead) as DBDictionary;
                if (dict.Contains(getAt))
                {
                    var xRecord = acTrans.GetObject(dict.GetAt(getAt), OpenMode.ForRead) as Xrecord;
                    // The as cast yields null when the key holds another kind of object, such as a
                    // nested dictionary, and that case falls through to false.
                    if (xRecord != null)
                    {
                        var rb = xRecord.Data;
                        resultBufferManager = new ResultBufferManager(rb);
                        return true;
                    }
                }
            }
            resultBufferManager = new ResultBufferManager();
            return false;
        }
        /// <summary>
        /// Returns true only when the key existed and its entry was taken out of the extension
        /// dictionary; no dictionary or an absent key gives false.
        /// </summary>
        public static bool RemoveXRecordAt(Transaction acTrans, ObjectId objId, string getAt)
        {
            var o = acTrans.GetObject(objId, OpenMode.ForWrite);
            var extensionDictionaryId = o.ExtensionDictionary;
            if (extensionDictionaryId != ObjectId.Null)
            {
                var dict = acTrans.GetObject(extensionDictionaryId, OpenMode.ForWrite) as DBDictionary;
                if (dict.Contains(getAt))
                {
                    dict.Remove(getAt);
                    return true;
                }
            }

            return false;
        }
    }
}
