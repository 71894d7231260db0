/*
 * Prints ID and error labels from template files named in PDB, using the bpac document API,
 * through one shared instance. Each print opens its own document, fills named text objects, prints
 * one copy and closes the document. It throws if the template cannot be opened.
 */
using System;
using bpac;

namespace EOLTester
{
    public sealed class Printer : IDisposable
    {
        private static readonly object singletonLockObj = new object();
        
        private static Printer singletonObj;

        private Printer() { }

        public void Init()
        {
        }

        public void PrintIdLabel(int id)
        {
            var doc = new bpac.DocumentClass();
            if (doc.Open(PDB.Inst.LabelTemplatePathId))
            {
                try
                {
                    // The template must contain an object named "id". Its text is replaced with
                    // the number.
                    var label = (IObject)doc.GetObject("id");
                    label.Text = id.ToString();

                    doc.StartPrint("", PrintOptionConstants.bpoDefault);
                    doc.PrintOut(1, PrintOptionConstants.bpoDefault);
                    doc.EndPrint();
                }
                finally
                {
                    // Closing in finally releases the template even when filling or printing
                    // throws.
                    doc.Close();
                }
            }
            else { throw new Exception("Can't print ID label"); }
        }

        public void PrintErrorLabel(int? id, string message)
        {
            var doc = new bpac.DocumentClass();
            if (doc.Open(PDB.Inst.LabelTemplatePathError))
            {
                try
                {
                    var idLabel = (IObject)doc.GetObject("id");
                    var errorLabel = (IObject)doc.GetObject("errorText");
                    // A null id gives empty text, because a Nullable without a value converts to
                    // "".
                    idLabel.Text = id.ToString();
                    errorLabel.Text = message;

                    doc.StartPrint("", bpac.PrintOptionConstants.bpoDefault);
                    doc.PrintOut(1, PrintOptionConstants.bpoDefault);
                    doc.EndPrint();
                }
                finally
                {
                    doc.Close();
                }
            }
            else { throw new Exception("Can't print error label"); }
        }

        public static Printer Inst
        {
            get
            {
                lock (singletonLockObj)
                {
                    if (singletonObj == null)
                    {
                        singletonObj = new Printer();
                    }
                    return singletonObj;
                }
            }
        }

        public void Dispose() { }
    }
}
