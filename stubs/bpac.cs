// Stand-in for the Brother b-PAC SDK and its label printer: only what Printer.cs calls.
// Open answers whether the template file exists; PrintOut writes the template's name and the
// objects' texts to stdout, so a run shows what was printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace bpac
{
    public enum PrintOptionConstants
    {
        bpoDefault = 0
    }

    public interface IObject
    {
        string Text { get; set; }
    }

    public class DocumentClass
    {
        class TextObject : IObject
        {
            public string Name;
            public string Text { get; set; }
        }

        string _template;
        readonly List<TextObject> _objects = new List<TextObject>();

        public bool Open(string templatePath)
        {
            _template = templatePath;
            return File.Exists(templatePath);
        }

        public object GetObject(string name)
        {
            var textObject = new TextObject { Name = name };
            _objects.Add(textObject);
            return textObject;
        }

        public bool StartPrint(string documentName, PrintOptionConstants options) { return true; }

        public bool PrintOut(int copies, PrintOptionConstants options)
        {
            Console.WriteLine("Label printed: " + Path.GetFileName(_template) + " " + string.Join(" ", _objects.Select(o => o.Name + "=" + o.Text)));
            return true;
        }

        public bool EndPrint() { return true; }

        public void Close() { }
    }
}
