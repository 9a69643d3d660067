/*
 * Builds the output in memory through the MemoryOutputProvider writer and writes the whole text to
 * the resolved file only on Close, replacing any earlier content. If the file already exists, its
 * sections are read before writing starts, so the base writer can put their stored text back in
 * place of the newly generated text.
 */
using System;
using System.Text;
using System.IO;
using Talnovia.ServiceModel;
using Parser.Library;
using Genesy.Nodes;


namespace Genesy.Core
{
    [Catalogable("file")]
    public class FileOutputProvider : MemoryOutputProvider
    {
        protected String _fileName;

        /// <summary>
        /// Relative paths are resolved against the start document's folder, and backslashes
        /// become forward slashes, which every platform accepts.
        /// </summary>
        protected override void SetParameters(String parameter, String language)
        {
            // Rootedness is tested on the raw parameter; both branches store a full path, and
            // OutputName later shows only its file name.
            if (!Path.IsPathRooted(parameter))
                _fileName = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(GenesyContext.Current.StartDocument.FileName), parameter.Replace('\\', '/')));
            else
                _fileName = Path.GetFullPath(parameter);
        }

        protected override TextWriter CreateTextWriter()
        {
            // The old file is parsed here, before the writer exists, so the section table is ready
            // for the first Section command.
            if(File.Exists(_fileName))
            {
                _sectionTable = new SectionTable();
                _sectionTable.Parse(_fileName);
            }

            return base.CreateTextWriter();
        }

        public override void Close()
        {
            var path = Path.GetDirectoryName(_fileName);
            if(Directory.Exists(path) == false)
                Directory.CreateDirectory(path);

            // The text is read from the memory writer before base.Close closes it and sets _out to
            // null, so this must come first; append is false, so the file is overwritten.
            using (var w = new StreamWriter(_fileName, false, Encoding.Default))
                w.Write(_out.ToString());

            base.Close();
        }

        public override string OutputName
        {
            get
            {
                return Path.GetFileName(_fileName);
            }
        }

        
        public string FileName
        {
            get
            {
                return _fileName;
            }
        }

        public override string Name
        {
            get
            {
                return "file";
            }
        }
    }
}
