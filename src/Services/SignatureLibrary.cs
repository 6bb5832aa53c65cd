/*
 * Adds, copies, removes, looks up and ranks signature templates inside an AppSettings instance,
 * changing its Signatures list and DefaultSignatureId in place. Lookups fall back to the first
 * entry when the default id matches nothing. New and copied entries get names made unique
 * case-insensitively by adding a numbered suffix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenviNex.Models;

namespace RenviNex.Services
{
    /// <summary>
    /// CRUD over the user's named signature library. Operates on the
    /// in-memory AppSettings; callers persist via ISettingsService.Save.
    /// </summary>
    public static class SignatureLibrary
    {
        /// <summary>
        /// Returns null only when the list is empty; a DefaultSignatureId that matches no entry
        /// falls back to the first signature.
        /// </summary>
        public static SignatureTemplateV3? GetDefault(AppSettings s)
        {
            if (s.Signatures.Count == 0) return null;
            return s.Signatures.FirstOrDefault(x => x.Id == s.DefaultSignatureId) ?? s.Signatures[0];
        }

        /// <summary>
        /// A null, empty or unknown id falls through to GetDefault, so the result is null only when
        /// the library is empty.
        /// </summary>
        public static SignatureTemplateV3? Resolve(AppSettings s, string? id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                var hit = s.Signatures.FirstOrDefault(x => x.Id == id);
                if (hit != null) return hit;
            }
            return GetDefault(s);
        }

        /// <summary>
        /// A blank name uses the placeholder base name, and UniqueName may still add a numbered
        /// suffix to either name. The new entry becomes the default only when no default id is set.
        /// </summary>
        public static SignatureTemplateV3 Create(AppSettings s, string? name = null)
        {
            var tpl = new SignatureTemplateV3
            {
                Id = Guid.NewGuid().ToString(),
                Name = string.IsNullOrWhiteSpace(name) ? UniqueName(s, "Nouvelle signature") : UniqueName(s, name)
            };
            s.Signatures.Add(tpl);
            if (string.IsNullOrEmpty(s.DefaultSignatureId))
                s.DefaultSignatureId = tpl.Id;
            return tpl;
        }

        /// <summary>
        /// Returns null for an unknown source id; otherwise the copy is inserted right after its
        /// source, named for example "Pro (copie)", or "Pro (copie) (2)" if that name is taken.
        /// </summary>
        public static SignatureTemplateV3? Duplicate(AppSettings s, string sourceId)
        {
            var source = s.Signatures.FirstOrDefault(x => x.Id == sourceId);
            if (source == null) return null;

            var copy = source.DeepClone();
            copy.Name = UniqueName(s, source.Name + " (copie)");
            var idx = s.Signatures.IndexOf(source);
            s.Signatures.Insert(idx + 1, copy);
            return copy;
        }

        /// <summary>Deletes a signature. The library must keep at least one entry.</summary>
        public static bool Delete(AppSettings s, string id)
        {
            // With one entry or none left, the call refuses and returns false, so a delete never
            // empties the library.
            if (s.Signatures.Count <= 1) return false;

            var target = s.Signatures.FirstOrDefault(x => x.Id == id);
            if (target == null) return false;

            bool wasDefault = s.DefaultSignatureId == target.Id;
            s.Signatures.Remove(target);
            // The default moves to the new first entry only when the removed entry was the
            // default.
            if (wasDefault)
                s.DefaultSignatureId = s.Signatures[0].Id;
            return true;
        }

        public static void SetDefault(AppSettings s, string id)
        {
            // An id that matches no entry is ignored, so an unknown id cannot become the default.
            if (s.Signatures.Any(x => x.Id == id))
                s.DefaultSignatureId = id;
        }

        /// <summary>Replaces (or inserts) a signature by Id, keeping its position in the list.</summary>
        public static void Upsert(AppSettings s, SignatureTemplateV3 edited)
        {
            // A matching Id is replaced at the same index so order is kept; an unmatched one is
            // appended at the end.
            int idx = s.Signatures.FindIndex(x => x.Id == edited.Id);
            if (idx >= 0)
                s.Signatures[idx] = edited;
            else
                s.Signatures.Add(edited);

            if (string.IsNullOrEmpty(s.DefaultSignatureId))
                s.DefaultSignatureId = edited.Id;
        }

        /// <summary>
        /// Example: with names "A" and "a (2)", baseName "A" is taken, "A (2)" matches "a (2)"
        /// case-insensitively, so the result is "A (3)".
        /// </summary>
        private static string UniqueName(AppSettings s, string baseName)
        {
            var existing = new HashSet<string>(s.Signatures.Select(x => x.Name), StringComparer.OrdinalIgnoreCase);
            if (!existing.Contains(baseName)) return baseName;
            int n = 2;
            while (existing.Contains($"{baseName} ({n})")) n++;
            return $"{baseName} ({n})";
        }
    }
}
