/*
 * Gathers a worksheet's comments from the legacy comments parts and the threaded-comment parts
 * linked from the sheet, and returns legacy notes first with threaded comments after them.
 * Threaded parts are read first so that their normalised cell references can suppress the legacy
 * notes kept on the same cells. Threaded comments take author names from the workbook's person
 * parts and get their replies attached by ReadThreads. Legacy notes look up authorId in their
 * part's authors list and have the author prefix stripped from the text. A missing sheet or a
 * chart sheet gives an empty list.
 */
namespace MileLix.ExamEngine.Ooxml
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Xml.Linq;
    using MileLix.Contracts.DTOs;

    /// <summary>
    /// Reads comments from an .xlsx package — both legacy cell notes
    /// (<c>xl/comments*.xml</c>) and threaded comments (<c>xl/threadedComments*.xml</c>).
    ///
    /// The author is recovered from the <c>authors</c> list (legacy) or a person part
    /// (threaded), both of which live in the package rather than on the sheet.
    /// </summary>
    public static class CommentXmlReader
    {
        /// <summary>
        /// Suffixes matched case-insensitively against the end of relationship type URIs, so any
        /// prefix before them is accepted.
        /// </summary>
        private const string ThreadedCommentRelType = "/threadedComment";
        private const string PersonRelType = "/person";

        public static List<CellCommentInfo> Read(string packagePath, string worksheet)
        {
            List<CellCommentInfo> comments = new List<CellCommentInfo>();
            using (OoxmlPackage pkg = OoxmlPackage.Open(packagePath))
            {
                OoxmlPackage.SheetPart sheet = pkg.FindSheet(worksheet);
                // Chart sheets are treated like a missing sheet and give an empty list.
                if (sheet == null || sheet.IsChartSheet)
                {
                    return comments;
                }

                List<OoxmlPackage.Relationship> rels = pkg.GetRelationships(sheet.PartPath);

                List<CellCommentInfo> threaded = new List<CellCommentInfo>();
                foreach (OoxmlPackage.Relationship rel in rels.Where(r => r.TargetPath != null
                    && r.Type != null && r.Type.EndsWith(ThreadedCommentRelType, StringComparison.OrdinalIgnoreCase)))
                {
                    XDocument doc = pkg.Load(rel.TargetPath);
                    if (doc == null || doc.Root == null)
                    {
                        continue;
                    }
                    // Person parts are found through the workbook part's relationships, not the
                    // sheet's, and are read again for each threaded part found.
                    threaded.AddRange(ReadThreads(doc.Root, ReadPersons(pkg)));
                }

                // An Excel cell that carries a threaded comment also carries a legacy
                // note behind it (the "tc=" placeholder), so the same cell gets reported
                // twice unless the later one is dropped here.
                HashSet<string> threadedRefs = new HashSet<string>(
                    threaded.Select(t => Normalize(t.Reference)), StringComparer.OrdinalIgnoreCase);

                // The /comments suffix cannot match a type ending in /threadedComment, so this
                // loop and the threaded loop never take the same relationship.
                foreach (OoxmlPackage.Relationship rel in rels.Where(r => r.TargetPath != null
                    && r.Type != null && r.Type.EndsWith("/comments", StringComparison.OrdinalIgnoreCase)))
                {
                    XDocument doc = pkg.Load(rel.TargetPath);
                    if (doc == null || doc.Root == null)
                    {
                        continue;
                    }
                    // Author names are kept in file order, so a note's authorId is a zero-based
                    // index into this list.
                    List<string> authors = OoxmlPackage.Children(
                            OoxmlPackage.Children(doc.Root, "authors").FirstOrDefault(), "author")
                        .Select(a => a.Value).ToList();

                    foreach (XElement comment in OoxmlPackage.Children(
                        OoxmlPackage.Children(doc.Root, "commentList").FirstOrDefault(), "comment"))
                    {
                        string reference = OoxmlPackage.Attr(comment, "ref");
                        // Example: a threaded comment on $B$2 normalises to B2, so a legacy note
                        // with ref b2 is skipped.
                        if (threadedRefs.Contains(Normalize(reference)))
                        {
                            continue;
                        }
                        int authorId;
                        // An authorId that fails to parse or lies outside 0 to authors.Count-1
                        // leaves the author null instead of throwing; with three authors, id 2
                        // maps to the third name and id 3 to null.
                        string author = int.TryParse(OoxmlPackage.Attr(comment, "authorId"), NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out authorId) && authorId >= 0 && authorId < authors.Count
                            ? authors[authorId] : null;
                        XElement text = OoxmlPackage.Children(comment, "text").FirstOrDefault();
                        // A null rich-text result becomes an empty string, so the stored Text is
                        // never null.
                        string body = SheetCellReader.RichText(text) ?? string.Empty;
                        comments.Add(new CellCommentInfo
                        {
                            Reference = reference,
                            Kind = "note",
                            Author = author,
                            Text = StripAuthorPrefix(body, author)
                        });
                    }
                }

                // Threaded comments go after all legacy notes, so callers see notes first whatever
                // their cell order.
                comments.AddRange(threaded);
            }
            return comments;
        }

        /// <summary>
        /// Works in two passes: the first records each root comment and indexes it by id, the
        /// second attaches reply texts to their parents, so a reply that appears before its parent
        /// in the file still finds it.
        /// </summary>
        private static List<CellCommentInfo> ReadThreads(XElement root, Dictionary<string, string> persons)
        {
            List<CellCommentInfo> comments = new List<CellCommentInfo>();
            Dictionary<string, CellCommentInfo> byId = new Dictionary<string, CellCommentInfo>(StringComparer.OrdinalIgnoreCase);
            List<KeyValuePair<string, string>> replies = new List<KeyValuePair<string, string>>();
            foreach (XElement threaded in OoxmlPackage.Children(root, "threadedComment"))
            {
                // Only the first text child is used; a comment without one gets an empty body.
                string body = OoxmlPackage.Children(threaded, "text").Select(t => t.Value).FirstOrDefault() ?? string.Empty;
                string parentId = OoxmlPackage.Attr(threaded, "parentId");
                if (!string.IsNullOrEmpty(parentId))
                {
                    // A reply: attach it to the thread rooted at its parent.
                    replies.Add(new KeyValuePair<string, string>(parentId, body));
                    continue;
                }
                string personId = OoxmlPackage.Attr(threaded, "personId");
                string who;
                CellCommentInfo info = new CellCommentInfo
                {
                    Reference = OoxmlPackage.Attr(threaded, "ref"),
                    Kind = "comment",
                    Text = body,
                    Author = personId != null && persons.TryGetValue(personId, out who) ? who : null,
                    Resolved = OoxmlPackage.ParseBool(OoxmlPackage.Attr(threaded, "done")) == true
                };
                comments.Add(info);
                string id = OoxmlPackage.Attr(threaded, "id");
                if (!string.IsNullOrEmpty(id))
                {
                    // Ids are compared ignoring case, and a later root comment with the same id
                    // replaces the earlier one in the index, so replies go to the later one.
                    byId[id] = info;
                }
            }
            foreach (KeyValuePair<string, string> reply in replies)
            {
                CellCommentInfo parent;
                // A reply whose parentId matches no root comment in this part is dropped, and so
                // is a reply to a reply, because replies are never indexed by id.
                if (byId.TryGetValue(reply.Key, out parent))
                {
                    parent.Replies.Add(reply.Value);
                }
            }
            return comments;
        }

        /// <summary>
        /// Threaded-comment authors are ids; the names live in the workbook's
        /// <c>xl/persons/person*.xml</c> parts.
        /// </summary>
        private static Dictionary<string, string> ReadPersons(OoxmlPackage pkg)
        {
            Dictionary<string, string> persons = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (OoxmlPackage.Relationship rel in pkg.GetRelationships(pkg.WorkbookPartPath).Where(
                r => r.TargetPath != null && r.Type != null
                    && r.Type.EndsWith(PersonRelType, StringComparison.OrdinalIgnoreCase)))
            {
                XDocument doc = pkg.Load(rel.TargetPath);
                if (doc == null || doc.Root == null)
                {
                    continue;
                }
                foreach (XElement person in OoxmlPackage.Children(doc.Root, "person"))
                {
                    string id = OoxmlPackage.Attr(person, "id");
                    if (!string.IsNullOrEmpty(id))
                    {
                        // Entries without an id are ignored, and a later entry with the same id,
                        // in this part or a later one, overwrites the earlier display name.
                        persons[id] = OoxmlPackage.Attr(person, "displayName");
                    }
                }
            }
            return persons;
        }

        /// <summary>
        /// The "author-name:" prefix the classic editor writes into the comment text is
        /// additionally carried as <c>authorId</c>, so keep the stored text clean.
        /// </summary>
        private static string StripAuthorPrefix(string text, string author)
        {
            // Without an author or text there is no prefix to strip, so the text comes back
            // unchanged.
            if (string.IsNullOrEmpty(author) || string.IsNullOrEmpty(text))
            {
                return text;
            }
            string prefix = author + ":";
            // Example: author "Reviewer" and text "reviewer:\nCheck this" give "Check this", since
            // the match ignores case; text that does not start with the prefix is kept as is.
            return text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                ? text.Substring(prefix.Length).TrimStart('\r', '\n', ' ') : text;
        }

        private static string Normalize(string reference)
        {
            // Dropping $ signs and case lets absolute and relative forms of one reference match: "
            // $a$1 " becomes "A1", and null becomes an empty string.
            return (reference ?? string.Empty).Replace("$", string.Empty).Trim().ToUpperInvariant();
        }
    }
}
