/*
 * Tracks one source file for the editor. It parses the file into a GenesyDocument and stores the
 * file's write time from just before that parse, so a later save marks the document dirty. It also
 * gathers the file paths named by the document's Genesy file imports. UpdateAsync runs the parse
 * on a worker thread behind a one-slot semaphore, so two UpdateAsync calls on one document never
 * run UpdateWork at the same time. After each parse a defines hash is stored; the session compares
 * it with the hash saved by SetDefinesUpdated to decide whether the global defines must be
 * rebuilt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Genesy.Core.Edit
{
    public class GenesyEditDocument
    {
        protected List<GenesyEditDocument>?     _references;
        protected GenesyDocument?               _document;
        protected GenesyEditSession             _session;
        protected string                        _fileName;
        /// <summary>
        /// Null before the first update, or when the write time could not be read; either case
        /// keeps IsDirty true.
        /// </summary>
        protected DateTime?                     _lastParseFileTime;
        /// <summary>
        /// Hash last accepted by the session through SetDefinesUpdated. Both hashes start null, so
        /// a document that was never parsed counts as updated.
        /// </summary>
        protected string?                       _updatedDefinesHash;
        protected string?                       _lastDefinesHash;
        protected GenesyEditDocumentStatus      _lastStatus;
        protected DateTime                      _lastUpdateTime;
        protected List<string>?                 _imports;
        protected SemaphoreSlim                 _updateSemaphore;
        /// <summary>
        /// Stamped by the session with the number of the pass that last reached this document; the
        /// session uses it to skip repeats and to prune documents.
        /// </summary>
        public int                              UpdateVersion;

        public GenesyEditDocument(GenesyEditSession session, string fileName)
        {
            _fileName       = fileName;
            _session        = session;
            _updateSemaphore = new SemaphoreSlim(1, 1);
        }

        protected DateTime? GetLastWriteTime()
        {
            try
            {
                return File.GetLastWriteTime(_fileName);
            }
            catch (Exception ex)
            {
                Services.Log.WriteException(ex);
                // For DateTime? this is null, which IsDirty treats as dirty.
                return default;
            }
        }

        public void SetDefinesUpdated()
        {
            _updatedDefinesHash = _lastDefinesHash;
        }

        public bool IsDefinesUpdated()
        {
            return _updatedDefinesHash == _lastDefinesHash;
        }

        /// <summary>
        /// The dirty check runs before the wait, so two callers that both see a dirty file will
        /// parse it one after the other. The result is always true; a parse failure shows up only
        /// in Status.
        /// </summary>
        public async Task<bool> UpdateAsync(bool force = false)
        {
            if (force || IsDirty)
            {
                await _updateSemaphore.WaitAsync();
                try
                {
                    await Task.Run(() =>
                    {
                        UpdateWork();
                    });
                }
                finally
                {
                    _updateSemaphore.Release();
                }
            }
            return true;
        }

        /// <summary>
        /// Keeps only "in" nodes whose language is "genesy" and whose source module is "file",
        /// compared case-insensitively. Each setting is split into a directory and a file-name
        /// pattern, and every matching file is added. For example, a setting of C:\defs\*.gen adds
        /// every .gen file in C:\defs.
        /// </summary>
        protected virtual void UpdateImports()
        {
            if (_document == null)
                return;

            if (_imports == null)
                _imports = new List<string>();

            // The list is cleared so a re-parse replaces the previous imports rather than adding
            // to them. When _document is null the method returned above, so the old list stays.
            _imports.Clear();

            foreach (GenesyIn import in _document.Content.OfType<GenesyIn>().Where(a => a.Language != null && a.Language.ToLower() == "genesy" && a.SourceModule != null && a.SourceModule.ToLower() == "file"))
            {
                string? fileName = GenesyEditCore.GetStaticInputSettings(import);
                if (!string.IsNullOrEmpty(fileName))
                {
                    try
                    {
                        string fileNamePattern = Path.GetFileName(fileName);
                        foreach (string file in Directory.EnumerateFiles(Path.GetDirectoryName(fileName)!, fileNamePattern))
                        {
                            _imports.Add(file);
                        }
                    }
                    catch (Exception ex)
                    {
                        Services.Log.WriteException(ex);
                    }
                }
            }
        }

        /// <summary>
        /// If the read or the parse throws, _document keeps the previous parse and the status
        /// becomes Error.
        /// </summary>
        protected virtual void UpdateWork()
        { 
            // Read before the parse, so a save made while it runs leaves the document dirty.
            var fileTime = GetLastWriteTime();
            try
            {
                using (StreamReader inputFile = new StreamReader(_fileName))
                    _document = GenesyCore.GetParser(GenesyUsage.Editor).Parse(inputFile, Genesy.Nodes.LanguageParseFlags.Progress) as GenesyDocument;
                UpdateImports();
                _lastStatus = GenesyEditDocumentStatus.Update;
            }
            catch (Exception ex)
            {
                Services.Log.WriteException(ex);
                _lastStatus = GenesyEditDocumentStatus.Error;
            }
            // Recorded even after an error, so a broken file is not parsed again until it is saved
            // again.
            _lastParseFileTime      = fileTime;
            _lastDefinesHash        = GetDefinesHash();
            _lastUpdateTime         = DateTime.Now;
        }

        public string? GetDefinesHash()
        {
            if (_document == null)
                return null;
            return GenesyEditCore.CalculateDefinesHash(_document);
        }

        /// <summary>
        /// Dirty when the file has never been parsed, when either write time is missing, or when
        /// the file was written after the stored time. For example, a parse stamped 10:00:00
        /// followed by a save at 10:00:05 gives true.
        /// </summary>
        public virtual bool IsDirty
        {
            get
            {
                var wt = GetLastWriteTime();
                if (_lastParseFileTime.HasValue && wt.HasValue)
                {
                    return _lastParseFileTime.Value < wt;
                }
                else
                    return true;
            }
        }

        public GenesyEditDocumentStatus Status
        {
            get
            {
                // Dirty takes precedence over the stored Update or Error result.
                if (IsDirty)
                    return GenesyEditDocumentStatus.Dirty;
                return _lastStatus;
            }
        }

        /// <summary>
        /// Null until UpdateImports has run once on a parsed document, which is why callers check
        /// for null.
        /// </summary>
        public IEnumerable<string> Imports => _imports;

        public GenesyDocument? Document => _document;
        public string FileName => _fileName;
        public GenesyEditSession Session => _session;
    }
}
