/*
 * Keeps one GenesyEditDocument per file, keyed by the lower-cased full path, together with a
 * global edit element built from all their top-level definitions. UpdateDocumentsAsync runs a
 * numbered pass: it updates each file that the subclass lists and, recursively, each file they
 * import, and it stamps every document it reaches with the pass number. Documents the pass did not
 * reach are then dropped. UpdateDefinesAsync runs such a pass and, when forced or when any defines
 * hash has changed, builds a new global element and swaps it in. Variable and definition queries
 * read the parsed documents and that global element.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Genesy.Core.Edit
{
    public abstract class GenesyEditSession
    {
        /// <summary>
        /// Also serves as the lock object in GetEditDocument.
        /// </summary>
        protected Dictionary<string, GenesyEditDocument>    _documentsFile;
        /// <summary>
        /// Incremented at the start of each pass; documents are compared against it to detect
        /// repeats and to prune stale entries.
        /// </summary>
        protected int                                       _currentUpdateVersion;
        protected Genesy.Nodes.INodeEditElement             _global;
        protected DateTime?                                 _lastUpdateTime;

        public GenesyEditSession()
        {
            _documentsFile  = new Dictionary<string, GenesyEditDocument>();
            _global         = new GenesyEditElement();
        }

        protected abstract IEnumerable<string> EnumSessionFiles();

        public Genesy.Nodes.INodeEditElement? FindEditDefine(GenesyDefine element)
        {
            return GenesyEditCore.GetEditElement(Global, element, false);
        }

        /// <summary>
        /// An empty global element always counts as out of date, so the first call builds it. After
        /// that, any document whose defines hash changed makes the result false.
        /// </summary>
        public bool IsDefinesUpdated()
        {
            if (!_global.Elements().Any())
                return false;
            foreach (var document in _documentsFile.Values)
            {
                if (!document.IsDefinesUpdated())
                    return false;
            }
            return true;
        }

        /// <summary>
        /// True when no update time is recorded, or when more than two seconds have passed since
        /// it.
        /// </summary>
        public bool IsDirty()
        {
            if (_lastUpdateTime.HasValue)
            {
                return (DateTime.Now - _lastUpdateTime.Value).TotalSeconds > 2;
            }
            else
                return true;
        }

        public async Task UpdateDefinesAsync(bool force)
        {
            await UpdateDocumentsAsync(force);
            if (force || !IsDefinesUpdated())
            {
                // The new tree is assigned to _global only once it is complete, so readers keep
                // the old tree during the rebuild. Same-named top-level definitions from different
                // documents merge into one child.
                GenesyEditElement globalElement = new GenesyEditElement();
                await UpdateDocumentsAsync(false);
                foreach (var document in EnumEditDocuments().Where(a => a.Document != null))
                {
                    foreach (var element in GenesyEditCore.GetStaticChildren(document.Document!))
                    {
                        globalElement.AppendChild(element);
                    }
                    document.SetDefinesUpdated();
                }
                _global = globalElement;
                Services.Log.Info("\nDefines update\n");
            }
        }

        /// <summary>
        /// The result is false if any document or import failed, but stale documents are pruned
        /// either way. For example, a file that is no longer listed or imported keeps its old pass
        /// number and is removed.
        /// </summary>
        public async Task<bool> UpdateDocumentsAsync(bool force)
        {
            bool success = true;
            if (force || IsDirty())
            {
                _currentUpdateVersion++;
                foreach (var file in EnumSessionFiles())
                {
                    if (!await UpdateDocumentAsync(file))
                        success = false;
                }
                // Prune old ones
                var oldDocuments = _documentsFile.Values.Where(a => a.UpdateVersion < _currentUpdateVersion).Select(a => a.FileName).ToArray();
                foreach (var oldDoc in oldDocuments)
                {
                    // Lower-cased to match the key; documents keep the full path as spelled.
                    _documentsFile.Remove(oldDoc.ToLower());
                }
            }
            return success;
        }

        public IEnumerable<GenesyEditDocument> EnumEditDocuments()
        {
            return _documentsFile.Values;
        }

        /// <summary>
        /// A document is registered here if it is missing, but it is parsed only when update is
        /// true. In that case the caller blocks until the parse completes, and Document stays null
        /// for a file that was never parsed.
        /// </summary>
        public GenesyDocument? GetDocument(string fileName, bool update = false)
        {
            var editDocument = GetEditDocument(fileName);
            if (editDocument == null)
                return null;
            if (update && editDocument.IsDirty)
            {
                AsyncHelpers.RunSync(() => editDocument.UpdateAsync());
            }
            
            return editDocument.Document;
        }

        /// <summary>
        /// The key ignores case, so C:\A.gen and c:\a.gen share one document. A path seen for the
        /// first time is registered at once, before any parse.
        /// </summary>
        public GenesyEditDocument? GetEditDocument(string fileName)
        {
            lock (_documentsFile)
            {
                GenesyEditDocument? editDocument;
                // GetFullPath resolves a relative name against the process's current directory, so
                // both spellings of the name map to one key.
                string lowerFileName = Path.GetFullPath(fileName).ToLower();
                if (!_documentsFile.TryGetValue(lowerFileName, out editDocument))
                {
                    // The document keeps the path as spelled, which a case-sensitive file system needs.
                    editDocument = CreateEditDocument(Path.GetFullPath(fileName));
                    _documentsFile[lowerFileName] = editDocument;
                }
                return editDocument;
            }
        }

        protected virtual IGenesyExecutionControl CreateExecutionControl(string fileName)
        { 
            return GenesyNullExecutionControl.Instance;
        }

        /// <summary>
        /// Parses the file again with the execution parser rather than reusing the cached edit
        /// document, and runs the named function between the pre and post hooks.
        /// </summary>
        public async Task ExecuteAsync(string fileName, string functionName = "Main")
        {
            GenesyDocument? document;
            using (StreamReader inputFile = new StreamReader(fileName))
                document = GenesyCore.GetParser(GenesyUsage.Execution).Parse(inputFile, Genesy.Nodes.LanguageParseFlags.Error) as GenesyDocument;
            OnPreGenerate(document!);
            await document!.ExecuteFunctionAsync(CreateExecutionControl(fileName), functionName);
            OnPostGenerate(document!);
        }

        public IEnumerable<GenesyEditVariable> GetVariables(string fileName, int line, int col)
        {
            var document = GetDocument(fileName);
            if (document == null)
                throw new ArgumentException();
            // The node at the given line and column fixes the scope; the variables are then looked
            // up against the global element.
            var parsable = GenesyEditCore.GetNodeAt(document.ParseNode!, line, col);
            return GenesyEditCore.GetVariables(new NodeEditContext(_global, GenesyEditCore.GetElement<IGenesyParsable>(parsable), false), null, true);
        }

        /// <summary>
        /// Returns every define node in every parsed document whose static identifier equals the
        /// name exactly, including case.
        /// </summary>
        public IEnumerable<GenesyDefine> GetAllDefinitions(string name)
        {
            return EnumEditDocuments()
                .Where(a => a.Document != null)
                .SelectMany(a => GenesyEditCore.GetNodesWithTag<GenesyDefine>(a.Document!.ParseNode!)
                .Where(b => b.Identifier.Static == name));
        }

        protected async Task<bool> UpdateDocumentAsync(string fileName)
        {
            bool success = true;
            try
            {
                var editDocument = GetEditDocument(fileName);
                // A document already reached in this pass is not followed again, so import cycles end.
                if (editDocument != null && editDocument.UpdateVersion == _currentUpdateVersion)
                    return true;
                if (editDocument != null)
                {
                    await editDocument.UpdateAsync();
                    // The stamp is set before the imports are followed, which is what lets the
                    // check above stop a cycle that leads back to this document.
                    editDocument.UpdateVersion = _currentUpdateVersion;
                    if (editDocument.Imports != null)
                    {
                        // Recursion follows imports.
                        foreach (var import in editDocument.Imports)
                        {
                            if (!await UpdateDocumentAsync(import))
                                success = false;
                        }
                    }
                }
                else
                    success = false;
                return success;
            }
            catch (Exception ex)
            {
                // An exception fails only this document; the caller goes on with the remaining
                // files.
                Services.Log.WriteException(ex);
                return false;
            }
    }

        /// <summary>
        /// Override point for subclasses that need their own document type; GetEditDocument calls
        /// it with the full path.
        /// </summary>
        protected virtual GenesyEditDocument CreateEditDocument(string fileName)
        { 
            return new GenesyEditDocument(this, fileName);
        }

        protected virtual void OnPreGenerate(GenesyDocument document)
        {
        }

        protected virtual void OnPostGenerate(GenesyDocument document)
        { 
        }

        public Genesy.Nodes.INodeEditElement Global => _global;
    }
}
