/*
 * Connects the XYT tool to AutoCAD. On load it hooks document events and adds a ribbon button on
 * the first idle event, and it keeps one XYT_Logic per open document. The XYT and ASGAT commands
 * both look up or create the active document's XYT_Logic and hand it the command. An assembly
 * resolver is attached only while the command runs, and exceptions are reported through a dialog.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Input;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Brimeto.AuthAPI;
using Brimeto.AuthAPI.View;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using acApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Brimeto.Ribbon;
using Brimeto.Ribbon.Resources;
using Autodesk.Windows;
using Autodesk.AutoCAD.DatabaseServices;
using System.Globalization;

[assembly: CommandClass(typeof(Brimeto.XYT.TablaCoordenadas))]

namespace Brimeto.XYT
{
    public class TablaCoordenadas : IExtensionApplication
    {
        /// <summary>
        /// Keyed by Document; an entry is added on first activation or first command and removed
        /// when AutoCAD is about to destroy that document, so a closed drawing's logic is not kept.
        /// </summary>
        static Dictionary<Document, XYT_Logic> ModelCache = new Dictionary<Document, XYT_Logic>();

        static CultureInfo _Culture = CultureInfo.GetCultureInfo("es");
        public void Initialize()
        {
            acApp.Idle += OnIdle;
            acApp.DocumentManager.DocumentActivated += DocumentManager_DocumentActivated;
            acApp.DocumentManager.DocumentToBeDestroyed += DocumentManager_DocumentToBeDestroyed;
            // A document that is already active when the handler is attached does not raise the
            // event, so the active one is registered directly here.
            if (acApp.DocumentManager.MdiActiveDocument == null) return;
            DocumentManager_DocumentActivated(acApp.DocumentManager.MdiActiveDocument);
        }

        public void Terminate() { }

        private Assembly ResolveAssembly(object sender, ResolveEventArgs args) => AssemblyResolver.ResolveBrimetoAssembly(args, false);

        private static void DocumentManager_DocumentActivated(object sender, DocumentCollectionEventArgs e) => DocumentManager_DocumentActivated(e.Document);

        private static void DocumentManager_DocumentActivated(Document acDoc)
        {
            if (acDoc == null) return;
            // Only the first activation creates the logic and calls its activation handler; later
            // activations of the same document do nothing.
            if (!ModelCache.ContainsKey(acDoc))
            {
                ModelCache.Add(acDoc, new XYT_Logic(acDoc));
                ModelCache[acDoc].DocumentManager_DocumentActivated();
            }
        }

        private void DocumentManager_DocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e)
        {
            Document acDoc = e.Document;
            if (acDoc == null) return;
            if (ModelCache.ContainsKey(acDoc))
            {
                ModelCache.Remove(acDoc);
            }
        }

        class XYTCommandHandler : ICommand
        {
            public event EventHandler CanExecuteChanged
            {
                add { }
                remove { }
            }

            public bool CanExecute(object parameter) => true;

            /// <summary>
            /// Sends the XYT command text with a newline to the active document, so the ribbon
            /// button runs the same path as typing the command.
            /// </summary>
            public void Execute(object parameter) => acApp.DocumentManager.MdiActiveDocument.SendStringToExecute("XYT\n", true, false, true);
        }

        private void OnIdle(object sender, EventArgs e)
        {
            // Unsubscribing first makes the ribbon setup run only once, on the first idle event
            // after load.
            acApp.Idle -= OnIdle;
            BrimetoCADRibbon.Initialise();
            RibbonPanel modifyPanel = BrimetoCADRibbon.GetOrCreatePanel(LocalisedTexts.ModifyPanelTitle);
            BrimetoCADRibbon.GetOrCreateButton(modifyPanel, new XYTCommandHandler(), update: true);
            BrimetoCADRibbon.StartupIfMatching("XYT");
        }

        /// <summary>
        /// Comando AutoCAD -> XYT
        /// </summary>
        [CommandMethod("ASGAT")]
        public void Asgat() => XYT();

        /// <summary>
        /// Comando AutoCAD -> XYT
        /// </summary>
        [CommandMethod("XYT")]
        public void XYT()
        {
            // The resolver is attached only for the duration of the command; because the catch
            // handles any exception, it is still detached after a failure has been reported.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
            var acDoc = acApp.DocumentManager.MdiActiveDocument;
            try
            {
                // A document not yet seen is registered first so the indexer below finds its
                // entry.
                if (!ModelCache.ContainsKey(acDoc)) DocumentManager_DocumentActivated(acDoc);
                ModelCache[acDoc].ProcessCommand();
            }
            catch (System.Exception ex) { ProcessException(ex); }
            AppDomain.CurrentDomain.AssemblyResolve -= ResolveAssembly;
        }

        private static void ProcessException(System.Exception ex) => ReporterDialog.ReportException(ex);
    }
}
