/*
 * Decides whether a candidate Excel formula counts as the expected one, and separately whether two
 * evaluated results match. AreEquivalent tries three increasingly tolerant comparisons in turn:
 * the text from Normalize, which is a chain of character scanners that each track string literals;
 * then that text with omitted call arguments spelled out by NormalizeOmittedArgs; then a canonical
 * rendering from Canonicalize. Canonicalize tokenizes the normalized text and builds a tree with
 * the nested recursive-descent Parser. RenderSigned and its helpers then print that tree in a
 * prefix form where operands of order-insensitive operations are sorted. Canonicalize expects text
 * that Normalize has already processed, since the tokenizer only reads a capital exponent E and
 * comma separators. No state is kept between calls: the tables are only read and each Parser
 * serves one formula.
 */
namespace MileLix.ExamEngine.Scoring
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Tolerant comparison of two Excel formula strings so a response that differs from the
    /// expected answer only in syntax or in the canonical written form (whitespace, <c>;</c> vs
    /// <c>,</c>, absolute/relative <c>$</c> markers, letter case, sheet-name encoding, writing
    /// <c>TRUE</c>/<c>FALSE</c> as values, spelling out an omitted argument as a default,
    /// implicit-intersection <c>@</c>, or the order of interchangeable operands) is not marked
    /// wrong.
    /// </summary>
    public static class FormulaEquivalence
    {
        // Written for an omitted argument that has no constant default.
        private const string EmptyArgMarker = "_EMPTYARG_";

        /// <summary>
        /// Characters that RemoveSpacesAroundOperators treats as operators when deciding whether a
        /// neighbouring space can go; '%', ':' and ',' are not among them, so a space next to only
        /// those is left for StripWhitespace.
        /// </summary>
        private static readonly char[] OperatorChars = { '+', '-', '*', '/', '^', '=', '<', '>', '&' };

        // A quoted sheet name that is a plain identifier and does not look like a cell reference
        // or a boolean can be written without quotes.
        private static readonly Regex PlainSheetName = new Regex(
            @"^(?:\[[A-Z0-9_.]+\])?[A-Z_][A-Z0-9_.]*$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches names that would read as an A1 reference (one to three letters then digits), an
        /// R1C1 form such as RC or R2C3, or TRUE/FALSE, after an optional bracketed prefix. Such
        /// names are hex-encoded even when PlainSheetName accepts them, since written bare they
        /// would be taken for a reference or a boolean.
        /// </summary>
        private static readonly Regex CellLikeName = new Regex(
            @"^(?:\[[^\]]*\])?(?:[A-Z]{1,3}[0-9]+|R[0-9]*C[0-9]*|TRUE|FALSE)$",
            RegexOptions.CultureInvariant);

        // Built-in functions whose operands are interchangeable, so operand order is not semantic
        // there (SUM(A,B) == SUM(B,A)). Deliberately excludes CONCAT/CONCATENATE, which are NOT
        // commutative.
        private static readonly HashSet<string> CommutativeFunctions =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "SUM", "PRODUCT", "MAX", "MIN", "AND", "OR",
                "AVERAGE", "COUNT", "COUNTA", "GCD", "LCM"
            };

        // Per-position values written for omitted arguments of these functions; null marks a
        // position without a constant default. Functions not listed here take 0.
        private static readonly Dictionary<string, string[]> ModernEmptyArgDefaults =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                { "RANDARRAY", new[] { "1", "1", "0", "1", "0" } },
                { "SEQUENCE", new[] { null, "1", "1", "1" } },
                { "XLOOKUP", new[] { null, null, null, null, "0", "1" } },
                { "XMATCH", new[] { null, null, "0", "1" } },
                { "SORT", new[] { null, "1", "1", "0" } },
                { "UNIQUE", new[] { null, "0", "0" } },
                { "SORTBY", new string[0] },
                { "FILTER", new string[0] },
                { "LET", new string[0] },
                { "LAMBDA", new string[0] },
                { "TEXTSPLIT", new string[0] },
                { "TAKE", new string[0] },
                { "DROP", new string[0] },
                { "EXPAND", new string[0] },
                { "TOCOL", new string[0] },
                { "TOROW", new string[0] }
            };

        /// <summary>
        /// Token categories produced by Tokenize; Atom covers references, names, error values,
        /// array constants and function names, which the parser tells apart only by whether '('
        /// follows.
        /// </summary>
        private enum TokenKind
        {
            Number,
            String,
            Atom,
            Operator,
            LParen,
            RParen,
            Comma
        }

        /// <summary>
        /// One lexical unit; Text holds the exact source characters, surrounding quotes and doubled
        /// inner quotes included for string literals. ToString gives Kind:Text for the parser's
        /// error messages.
        /// </summary>
        private sealed class Token
        {
            public TokenKind Kind;
            public string Text;

            public override string ToString()
            {
                return Kind + ":" + Text;
            }
        }

        /// <summary>
        /// Base of the parse tree built by Parser and read by RenderSigned and RenderBody, which
        /// dispatch on the concrete subclass; a node of any other type makes RenderBody throw.
        /// </summary>
        private abstract class Node
        {
        }

        /// <summary>
        /// A number already in CanonNumber form, a string literal with its quotes, or any atom not
        /// followed by '('.
        /// </summary>
        private sealed class Leaf : Node
        {
            public string Text;
        }

        /// <summary>
        /// A function call; Name is the atom text as written, and Args keeps one node per slot in
        /// written order, with a Missing node for an empty slot, and stays empty for F().
        /// </summary>
        private sealed class Call : Node
        {
            public string Name;
            public List<Node> Args = new List<Node>();
        }

        /// <summary>
        /// Prefix '+' or '-'; RenderSigned drops '+' and turns '-' into a sign flip, so no unary
        /// node appears in the rendered text.
        /// </summary>
        private sealed class Unary : Node
        {
            public string Op;
            public Node Operand;
        }

        /// <summary>
        /// A two-operand operator: a comparison, '&amp;', '+', '-', '*', '/' or '^'. Chains are
        /// left-nested, so A-B-C is Binary(-, Binary(-, A, B), C).
        /// </summary>
        private sealed class Binary : Node
        {
            public string Op;
            public Node Left;
            public Node Right;
        }

        /// <summary>
        /// The percent operator applied after its operand, e.g. 50%; A1%% nests two Postfix nodes.
        /// </summary>
        private sealed class Postfix : Node
        {
            public string Op;
            public Node Operand;
        }

        // A blank argument slot inside a function call, e.g. the middle operand of IF(A,,B).
        private sealed class Missing : Node
        {
        }

        /// <summary>
        /// Recursive-descent parser over one token list; each precedence level has its own method
        /// that calls the next tighter one, from ParseComparison down to ParsePrimary. An instance
        /// serves one parse, since _pos only moves forward.
        /// </summary>
        private sealed class Parser
        {
            private readonly List<Token> _tokens;
            /// <summary>
            /// Index of the next unread token; it equals the token count once everything has been
            /// consumed.
            /// </summary>
            private int _pos;

            public Parser(List<Token> tokens)
            {
                _tokens = tokens;
            }

            private Token Peek
            {
                // Null signals the end of input; callers test for it before reading Kind.
                get { return _pos < _tokens.Count ? _tokens[_pos] : null; }
            }

            private bool PeekOperator(params string[] ops)
            {
                Token token = Peek;
                return token != null && token.Kind == TokenKind.Operator && ops.Contains(token.Text);
            }

            public Node ParseFormula()
            {
                Node node = ParseComparison();
                // Any token left after a complete expression, such as a stray ')' in A1)B, makes
                // the whole formula unparseable.
                if (_pos != _tokens.Count)
                {
                    throw new FormatException("Unexpected token " + Peek + ".");
                }

                return node;
            }

            // =  <>  <  >  <=  >=   (lowest precedence)
            private Node ParseComparison()
            {
                // All six comparison operators share the loosest level and group left to right, so
                // A=B=C reads as (A=B)=C.
                Node node = ParseConcat();
                while (PeekOperator("=", "<>", "<", ">", "<=", ">="))
                {
                    string op = _tokens[_pos++].Text;
                    Node right = ParseConcat();
                    node = new Binary { Op = op, Left = node, Right = right };
                }

                return node;
            }

            private Node ParseConcat()
            {
                // '&' binds looser than arithmetic, so A&B+C is A&(B+C); the chain keeps its
                // written order because RenderBody prints concatenation as an ordered CAT.
                Node node = ParseAdditive();
                while (PeekOperator("&"))
                {
                    _pos++;
                    node = new Binary { Op = "&", Left = node, Right = ParseAdditive() };
                }

                return node;
            }

            private Node ParseAdditive()
            {
                Node node = ParseMultiplicative();
                // '+' and '-' share one level and group left, so A-B+C is (A-B)+C; RenderAdditive
                // later flattens the whole chain anyway.
                while (PeekOperator("+", "-"))
                {
                    string op = _tokens[_pos++].Text;
                    node = new Binary
                    {
                        Op = op,
                        Left = node,
                        Right = ParseMultiplicative()
                    };
                }

                return node;
            }

            private Node ParseMultiplicative()
            {
                Node node = ParsePower();
                // '*' and '/' likewise group left, A/B*C being (A/B)*C, which CollectFactors turns
                // into tagged factors.
                while (PeekOperator("*", "/"))
                {
                    string op = _tokens[_pos++].Text;
                    node = new Binary { Op = op, Left = node, Right = ParsePower() };
                }

                return node;
            }

            private Node ParsePower()
            {
                // '^' is read left to right, so 2^3^2 is (2^3)^2, and its operands come from
                // ParsePercent, which binds '%' and signs tighter: -2^2 parses as (-2)^2.
                Node node = ParsePercent();
                while (PeekOperator("^"))
                {
                    _pos++;
                    node = new Binary { Op = "^", Left = node, Right = ParsePercent() };
                }

                return node;
            }

            private Node ParsePercent()
            {
                // '%' may repeat and always applies to the operand parsed so far, so A%% becomes
                // Postfix(Postfix(A)).
                Node node = ParseUnary();
                while (PeekOperator("%"))
                {
                    _pos++;
                    node = new Postfix { Op = "%", Operand = node };
                }

                return node;
            }

            private Node ParseUnary()
            {
                // Signs recurse, so a run such as --A or -+A nests one Unary per sign; '+' is kept
                // here and only ignored when rendering.
                if (PeekOperator("-", "+"))
                {
                    string op = _tokens[_pos++].Text;
                    return new Unary { Op = op, Operand = ParseUnary() };
                }

                return ParsePrimary();
            }

            private Node ParsePrimary()
            {
                Token token = Peek;
                if (token == null)
                {
                    // Reached when the input ends where an operand is required, e.g. after the '+'
                    // in A1+.
                    throw new FormatException("Unexpected end of formula.");
                }

                switch (token.Kind)
                {
                    case TokenKind.Number:
                        _pos++;
                        // Numbers are canonicalized at parse time, so 1.50, 1.5 and 15E-1 all
                        // become the same leaf text.
                        return new Leaf { Text = CanonNumber(token.Text) };

                    case TokenKind.String:
                        _pos++;
                        // The literal keeps its quotes; Normalize has already upper-cased its
                        // contents.
                        return new Leaf { Text = token.Text };

                    case TokenKind.LParen:
                    {
                        _pos++;
                        // The inner expression starts again at the loosest level and the
                        // parentheses leave no node behind, so (A)+B and A+B give the same tree.
                        Node node = ParseComparison();
                        Expect(TokenKind.RParen);
                        return node;
                    }

                    case TokenKind.Atom:
                    {
                        _pos++;
                        Token next = Peek;
                        // An atom directly followed by '(' is always treated as a function name,
                        // whatever its text.
                        if (next != null && next.Kind == TokenKind.LParen)
                        {
                            _pos++;
                            Call call = new Call { Name = token.Text };
                            // F() yields a Call with no arguments rather than one Missing slot.
                            if (Peek != null && Peek.Kind == TokenKind.RParen)
                            {
                                _pos++;
                                return call;
                            }

                            while (true)
                            {
                                // A slot is omitted when the next token is a comma or the closing
                                // paren; otherwise it holds one expression.
                                Token head = Peek;
                                bool omitted = head != null &&
                                               (head.Kind == TokenKind.Comma || head.Kind == TokenKind.RParen);
                                // An omitted slot consumes no token, so the separator check below
                                // sees the ',' or ')' that marked it empty: IF(A,,B) gives the
                                // arguments A, Missing, B.
                                call.Args.Add(omitted ? (Node)new Missing() : ParseComparison());

                                Token separator = Peek;
                                // Null here means the tokens ran out inside the argument list, as
                                // in SUM(A1,B1 without a closing paren.
                                if (separator == null)
                                {
                                    throw new FormatException("Unterminated argument list.");
                                }

                                // The separator is consumed before it is checked; anything other
                                // than ',' or ')' throws.
                                _pos++;
                                if (separator.Kind == TokenKind.RParen)
                                {
                                    break;
                                }

                                if (separator.Kind != TokenKind.Comma)
                                {
                                    throw new FormatException("Expected ',' or ')'.");
                                }
                            }

                            return call;
                        }

                        // Any other atom is a reference, a defined name or a constant.
                        return new Leaf { Text = token.Text };
                    }

                    default:
                        // Reached for ')', ',' or an operator that cannot start an operand, such
                        // as the '*' in *A1.
                        throw new FormatException("Unexpected token " + token + ".");
                }
            }

            private void Expect(TokenKind kind)
            {
                // Consumes one token of the given kind or throws; it is called only for the ')'
                // that closes a grouping paren.
                Token token = Peek;
                if (token == null || token.Kind != kind)
                {
                    throw new FormatException("Expected " + kind + ".");
                }

                _pos++;
            }
        }

        /// <summary>True when both formula strings are equivalent as Excel formulas.</summary>
        public static bool AreEquivalent(string actual, string expected)
        {
            // Two nulls match and a single null never does; empty text is not null, so "", "   "
            // and "=" all normalize to the empty string and match each other.
            if (actual == null && expected == null)
            {
                return true;
            }

            if (actual == null || expected == null)
            {
                return false;
            }

            // Both sides go through the same normalization, so =SUM($A$1; B2) and sum(a1,b2)
            // already compare equal here, both becoming SUM(A1,B2).
            string a = Normalize(actual);
            string b = Normalize(expected);
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Omitted-argument spelled-out forms first, so IF(A,,B) matches IF(A,FALSE,B).
            string x = NormalizeOmittedArgs(a);
            // The spelled-out form is also what Canonicalize parses, so the last step sees
            // IF(A,0,B) rather than an empty slot.
            string y = NormalizeOmittedArgs(b);
            if (string.Equals(x, y, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Last, compare canonical forms in which the operand order of +/- and */ chains, of
            // commutative functions and of = and <> is forgotten. A formula that does not parse
            // does not match.
            string canonicalX = Canonicalize(x);
            string canonicalY = Canonicalize(y);
            // Two unparseable formulas never match at this step, even when they fail the same way;
            // they can only have matched in the text comparisons above.
            return canonicalX != null && canonicalY != null &&
                   string.Equals(canonicalX, canonicalY, StringComparison.Ordinal);
        }

        /// <summary>
        /// Re-render a normalized formula with its written operand order forgotten on +/- and */
        /// chains, = and &lt;&gt; comparisons and built-in commutative functions. Returns null if
        /// the formula will not parse.
        /// </summary>
        public static string Canonicalize(string normalizedFormula)
        {
            // Empty input, which Normalize produces for an empty or '='-only formula, counts as
            // unparseable.
            if (string.IsNullOrEmpty(normalizedFormula))
            {
                return null;
            }

            // Only FormatException, which Tokenize, Parser and RenderBody throw for malformed
            // input, is turned into null; any other exception reaches the caller.
            try
            {
                List<Token> tokens = Tokenize(normalizedFormula);
                Node node = new Parser(tokens).ParseFormula();
                return node == null ? null : Render(node);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Brings a formula to one written form: no leading '=', quoted sheet names encoded, upper
        /// case, comma separators, no '$' markers or '@', bare TRUE/FALSE as 1/0 and no whitespace
        /// outside string literals.
        /// </summary>
        public static string Normalize(string formula)
        {
            if (string.IsNullOrEmpty(formula))
            {
                // Null and empty input both give the empty string, and every other path returns
                // built text, so Normalize never returns null.
                return string.Empty;
            }

            string text = formula.Trim();
            // Only one leading '=' is removed after trimming, so ==A1 keeps one '=' and later
            // fails to parse as a comparison with no left side.
            if (text.StartsWith("="))
            {
                text = text.Substring(1);
            }

            // Encode quoted sheet names before upper-casing so their characters survive the later
            // passes unchanged.
            text = EncodeQuotedNames(text);
            // Upper-casing covers the whole text, string literals included, so "abc" and "ABC"
            // compare equal. Later steps rely on it: NormalizeBooleans matches only TRUE and FALSE
            // in capitals, and Tokenize only reads a capital exponent E.
            text = text.ToUpperInvariant();

            // Semicolon separators are syntax, not answer content.
            text = NormalizeSeparators(text);
            text = NormalizeReferences(text);
            text = StripImplicitIntersection(text);
            // Bare TRUE/FALSE become 1/0; TRUE()/FALSE() calls are left as they are.
            text = NormalizeBooleans(text);
            text = RemoveSpacesAroundOperators(text);
            // StripWhitespace removes every remaining space, tab and line break outside literals,
            // so SUM( A1 ) and SUM(A1) meet.
            text = StripWhitespace(text);
            return text;
        }

        /// <summary>
        /// Removes '$' absolute markers that precede a letter or digit. String literals and
        /// bracketed external-workbook prefixes are preserved exactly.
        /// </summary>
        public static string NormalizeReferences(string formula)
        {
            if (string.IsNullOrEmpty(formula))
            {
                return formula;
            }

            StringBuilder builder = new StringBuilder();
            bool inString = false;
            int inBracket = 0;
            for (int i = 0; i < formula.Length; i++)
            {
                char c = formula[i];
                // A quote inside brackets does not open a string, so a bracketed workbook or
                // column name holding '"' does not throw the literal tracking out of step.
                if (c == '"' && inBracket == 0)
                {
                    inString = !inString;
                    builder.Append(c);
                    continue;
                }

                if (inString)
                {
                    builder.Append(c);
                    continue;
                }

                if (c == '[')
                {
                    inBracket++;
                }

                if (c == ']' && inBracket > 0)
                {
                    inBracket--;
                }

                // The brackets and everything between them are copied unchanged, so a '$' inside a
                // bracketed name is kept; a stray ']' at depth zero is copied without the depth
                // going negative.
                if (inBracket > 0 || c == ']')
                {
                    builder.Append(c);
                    continue;
                }

                // Only a '$' followed by a letter or digit counts as an absolute marker: $A$1
                // becomes A1 and $B:$B becomes B:B, while a '$' before anything else, or at the
                // very end, is kept.
                if (c == '$' && i + 1 < formula.Length && (char.IsLetter(formula[i + 1]) ||
                    char.IsDigit(formula[i + 1])))
                {
                    continue;
                }

                builder.Append(c);
            }

            return builder.ToString();
        }

        /// <summary>Removes spaces, tabs and line breaks outside string literals.</summary>
        public static string StripWhitespace(string formula)
        {
            if (string.IsNullOrEmpty(formula))
            {
                return formula;
            }

            StringBuilder builder = new StringBuilder(formula.Length);
            bool inString = false;
            for (int i = 0; i < formula.Length; i++)
            {
                char c = formula[i];
                // A '"' always toggles the literal state, so a doubled quote inside a literal
                // closes and reopens it and every character in between is still copied.
                if (c == '"')
                {
                    inString = !inString;
                    builder.Append(c);
                }
                else if (inString)
                {
                    builder.Append(c);
                }
                else if (c != ' ' && c != '\t' && c != '\n' && c != '\r')
                {
                    builder.Append(c);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Compares two evaluated results: numbers within a tolerance, booleans exactly, dates by
        /// day and anything else as case-insensitive text.
        /// </summary>
        public static bool AreResultsEquivalent(object actualResult, object expectedResult, double tolerance = 0.001)
        {
            if (actualResult == null && expectedResult == null)
            {
                return true;
            }

            if (actualResult == null || expectedResult == null)
            {
                return false;
            }

            // Numbers are tried first, and anything TryConvertToDouble accepts counts, numeric
            // text included: "3.0005" and 3 differ by 0.0005, within the default 0.001, so they
            // match.
            double actualNumber, expectedNumber;
            if (TryConvertToDouble(actualResult, out actualNumber) && TryConvertToDouble(expectedResult, out expectedNumber))
            {
                // The bound is inclusive; a NaN on either side never matches, and a negative
                // tolerance rejects every pair of numbers.
                return Math.Abs(actualNumber - expectedNumber) <= tolerance;
            }

            bool actualBoolean, expectedBoolean;
            // TryConvertToDouble rejects booleans, so true against 1 falls through to the text
            // comparison, where "True" and "1" differ.
            if (actualResult is bool && expectedResult is bool)
            {
                actualBoolean = (bool)actualResult;
                expectedBoolean = (bool)expectedResult;
                return actualBoolean == expectedBoolean;
            }

            DateTime actualDate, expectedDate;
            // Only the date part counts, so two DateTime values on the same day at different times
            // match; a DateTime is not numeric above because its invariant text does not parse as
            // a double.
            if (actualResult is DateTime && expectedResult is DateTime)
            {
                actualDate = (DateTime)actualResult;
                expectedDate = (DateTime)expectedResult;
                return actualDate.Date == expectedDate.Date;
            }

            // Everything else, including mixed kinds such as a DateTime against text, is compared
            // as invariant text ignoring case.
            string actualText = Convert.ToString(actualResult, CultureInfo.InvariantCulture);
            string expectedText = Convert.ToString(expectedResult, CultureInfo.InvariantCulture);
            return string.Equals(actualText, expectedText, StringComparison.OrdinalIgnoreCase);
        }

        // Replaces each single-quoted sheet name by its upper-cased text when that is a plain name
        // that does not look like a cell, otherwise by its UTF-8 bytes in hex between quotes.
        // Quotes inside string literals are left alone.
        private static string EncodeQuotedNames(string formula)
        {
            // Without any apostrophe there is nothing to encode, and the input is returned as it
            // is.
            if (formula.IndexOf('\'') < 0)
            {
                return formula;
            }

            StringBuilder builder = new StringBuilder(formula.Length);
            bool inString = false;
            int i = 0;
            while (i < formula.Length)
            {
                char c = formula[i];
                if (c == '"')
                {
                    inString = !inString;
                    builder.Append(c);
                    i++;
                    continue;
                }

                if (inString || c != '\'')
                {
                    builder.Append(c);
                    i++;
                    continue;
                }

                // Precondition: start < formula.Length and formula[start] == '\''.
                int start = i;
                int end = start + 1;
                // The closing quote is the first single quote not followed by another one; a
                // doubled quote stands for one quote in the name and is skipped as a pair.
                while (end < formula.Length)
                {
                    if (formula[end] == '\'')
                    {
                        if (end + 1 < formula.Length && formula[end + 1] == '\'')
                        {
                            end += 2;
                            continue;
                        }

                        break;
                    }

                    end++;
                }

                // When no closing quote is found, end equals the text length and the name runs to
                // the end of the formula; the Min and Max keep the substring inside those bounds.
                string name = formula.Substring(start + 1, Math.Max(0, Math.Min(end, formula.Length) - start - 1))
                    .ToUpperInvariant();
                int bracket = name.LastIndexOf('[');
                // A path before a bracketed workbook name is dropped: for 'C:\DIR\[BOOK.XLSX]DATA'
                // only [BOOK.XLSX]DATA is kept, which PlainSheetName then accepts.
                if (bracket > 0 && name.IndexOf(']', bracket) > bracket)
                {
                    name = name.Substring(bracket);
                }

                // 'Data'!A1 becomes DATA!A1, the same as the unquoted spelling. 'My Sheet'!A1 and
                // 'Q1'!A1 keep quotes around hex bytes, the first because of its space and the
                // second because Q1 reads as a cell.
                if (PlainSheetName.IsMatch(name) && !CellLikeName.IsMatch(name))
                {
                    builder.Append(name);
                }
                else
                {
                    // Hex digits contain no quotes, separators, '$', '@' or spaces, so the later
                    // passes leave an encoded name alone, and spellings that differ only in case
                    // encode alike.
                    builder.Append('\'')
                        .Append(BitConverter.ToString(Encoding.UTF8.GetBytes(name)).Replace("-", string.Empty))
                        .Append('\'');
                }

                // Scanning resumes after the closing quote; what follows, such as !A1, is copied
                // by the main loop.
                i = Math.Min(end + 1, formula.Length);
            }

            return builder.ToString();
        }

        /// <summary>Turns semicolon separators outside string literals into commas.</summary>
        private static string NormalizeSeparators(string formula)
        {
            StringBuilder builder = new StringBuilder(formula.Length);
            bool inString = false;
            for (int i = 0; i < formula.Length; i++)
            {
                char c = formula[i];
                if (c == '"')
                {
                    inString = !inString;
                    builder.Append(c);
                }
                else
                {
                    // Semicolons inside text such as "a;b" survive, since the literal state is
                    // checked first.
                    if (!inString && c == ';')
                    {
                        builder.Append(',');
                    }
                    else
                    {
                        builder.Append(c);
                    }
                }
            }

            return builder.ToString();
        }

        private static string StripImplicitIntersection(string formula)
        {
            // Each '@' is removed outside string literals and outside brackets, so @A1:A10 equals
            // A1:A10 while a bracketed [@COL] table reference keeps its '@'.
            StringBuilder builder = new StringBuilder(formula.Length);
            bool inString = false;
            int bracket = 0;
            for (int i = 0; i < formula.Length; i++)
            {
                char c = formula[i];
                // A quote inside brackets does not toggle the literal state, and brackets are only
                // counted outside literals.
                if (c == '"' && bracket == 0)
                {
                    inString = !inString;
                }

                if (!inString)
                {
                    if (c == '[')
                    {
                        bracket++;
                    }
                    else if (c == ']' && bracket > 0)
                    {
                        bracket--;
                    }
                    else if (c == '@' && bracket == 0)
                    {
                        continue;
                    }
                }

                builder.Append(c);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Removes spaces outside string literals that stand next to an operator.
        /// </summary>
        private static string RemoveSpacesAroundOperators(string formula)
        {
            if (string.IsNullOrEmpty(formula))
            {
                return formula;
            }

            StringBuilder builder = new StringBuilder(formula.Length);
            bool inString = false;
            for (int i = 0; i < formula.Length; i++)
            {
                char c = formula[i];
                if (c == '"')
                {
                    inString = !inString;
                    builder.Append(c);
                    continue;
                }

                if (inString)
                {
                    builder.Append(c);
                    continue;
                }

                if (c == ' ')
                {
                    // Neighbours are read from the input, not the output: in "A  + B" the space
                    // touching A stays and the two touching '+' go, giving "A +B"; StripWhitespace
                    // removes the rest.
                    bool before = i > 0 && IsOperator(formula[i - 1]);
                    bool after = i + 1 < formula.Length && IsOperator(formula[i + 1]);
                    if (!(before || after))
                    {
                        builder.Append(c);
                    }

                    continue;
                }

                builder.Append(c);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Spell out each omitted argument of a function call (an empty slot before ',' or ')')
        /// with the value from <see cref="EmptyArgValue"/>, so <c>IF(A,,B)</c> and
        /// <c>IF(A,0,B)</c> compare equal. String literals and array constants are left alone.
        /// </summary>
        private static string NormalizeOmittedArgs(string formula)
        {
            if (string.IsNullOrEmpty(formula))
            {
                return formula;
            }

            StringBuilder result = new StringBuilder(formula.Length + 8);
            // One frame per open paren: the name written before it (empty for a grouping paren)
            // and the index of the argument being read.
            Stack<KeyValuePair<string, int>> frames =
                new Stack<KeyValuePair<string, int>>();
            bool inString = false;
            int inBracket = 0;

            for (int i = 0; i < formula.Length; i++)
            {
                char c = formula[i];
                if (c == '"')
                {
                    inString = !inString;
                }

                // A quote is appended and skipped in both states, so the opening and closing
                // quotes of a literal are copied like its contents.
                if (inString || c == '"')
                {
                    result.Append(c);
                    continue;
                }

                // Array constants use the same delimiters, but their entries are not function
                // arguments.
                if (c == '{')
                {
                    inBracket++;
                }
                else if (c == '}' && inBracket > 0)
                {
                    inBracket--;
                }

                // Brace depth has its own counter; a '}' at depth zero is copied without going
                // negative.
                if (inBracket > 0 || c == '}')
                {
                    result.Append(c);
                    continue;
                }

                // Each character outside literals and braces is copied before any default is
                // inserted, so a default always lands right after the '(' or ',' that opened the
                // empty slot.
                result.Append(c);

                bool precedesSeparator = i + 1 < formula.Length &&
                                         (formula[i + 1] == ',' || formula[i + 1] == ')');

                if (c == '(')
                {
                    // The atom immediately preceding the paren names the function; a paren that
                    // follows an operator is a grouping paren and belongs to no function.
                    frames.Push(new KeyValuePair<string, int>(NameBefore(formula, i), 0));
                    // A ',' right after '(' means an empty first argument.
                    if (i + 1 < formula.Length && formula[i + 1] == ',')
                    {
                        // Only ',' counts here: in F() the parentheses enclose no slot and nothing
                        // is inserted, while ROUND(,2) becomes ROUND(0,2).
                        result.Append(EmptyArgValue(frames.Peek().Key, 0));
                    }
                }
                else if (c == ')')
                {
                    // An unmatched ')' has no frame to pop and is simply copied.
                    if (frames.Count > 0)
                    {
                        frames.Pop();
                    }
                }
                else if (c == ',')
                {
                    string function = null;
                    int argumentIndex = 0;
                    // A ',' outside any call has no frame; an empty slot after it still gets the
                    // value for a null name, which is 0.
                    if (frames.Count > 0)
                    {
                        KeyValuePair<string, int> top = frames.Pop();
                        function = top.Key;
                        // The index counts the commas seen so far in this call: in
                        // XLOOKUP(A1,B:B,C:C,,0) the third comma makes index 3, which has no
                        // constant default, so the marker is written there.
                        argumentIndex = top.Value + 1;
                        frames.Push(new KeyValuePair<string, int>(function, argumentIndex));
                    }

                    if (precedesSeparator)
                    {
                        result.Append(EmptyArgValue(function, argumentIndex));
                    }
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// The spelled-out value of an omitted argument: 0 for a function without an entry in
        /// <see cref="ModernEmptyArgDefaults"/>, otherwise the listed default for that position, or
        /// <see cref="EmptyArgMarker"/> where the position has no constant default.
        /// </summary>
        private static string EmptyArgValue(string function, int argIndex)
        {
            // Names starting with _XL are cut to the part after the last dot, so _XLFN.XLOOKUP
            // uses the XLOOKUP row; other dotted names are looked up whole.
            string name = function ?? string.Empty;
            int dot = name.LastIndexOf('.');
            if (name.StartsWith("_XL", StringComparison.OrdinalIgnoreCase) && dot >= 0)
            {
                name = name.Substring(dot + 1);
            }

            string[] defaults;
            // An unknown or empty name, a grouping paren's included, gets 0, the same text
            // Normalize writes for FALSE, so IF(A,,B) and IF(A,FALSE,B) both become IF(A,0,B).
            if (!ModernEmptyArgDefaults.TryGetValue(name, out defaults))
            {
                return "0";
            }

            // Past the listed positions, and at every position of an empty array, the marker is
            // used: SEQUENCE(5,,2) gives SEQUENCE(5,1,2) but FILTER(A,B,) gives
            // FILTER(A,B,_EMPTYARG_).
            if (argIndex >= defaults.Length || defaults[argIndex] == null)
            {
                return EmptyArgMarker;
            }

            return defaults[argIndex];
        }

        // The function name written immediately before an open paren (e.g. "IF" in "IF("), or the
        // empty string when the paren is a grouping paren following an operator.
        private static string NameBefore(string formula, int openParenIndex)
        {
            int start = openParenIndex;
            // Walks back over letters, digits, '_' and '.', so the name for _XLFN.XLOOKUP( is the
            // whole prefixed text, while the name after '+', ',' or '(' is empty.
            while (start > 0 && (IsNameChar(formula[start - 1]) || formula[start - 1] == '.'))
            {
                start--;
            }

            return formula.Substring(start, openParenIndex - start);
        }

        /// <summary>
        /// Rewrite bare <c>TRUE</c>/<c>FALSE</c> tokens as <c>1</c>/<c>0</c>, skipping string
        /// literals, any token that is part of a longer name (name characters on either side) and
        /// calls such as <c>FALSE()</c>.
        /// </summary>
        private static string NormalizeBooleans(string formula)
        {
            if (string.IsNullOrEmpty(formula))
            {
                return formula;
            }

            StringBuilder result = new StringBuilder(formula.Length);
            bool inString = false;
            int i = 0;
            while (i < formula.Length)
            {
                char c = formula[i];
                if (c == '"')
                {
                    inString = !inString;
                    result.Append(c);
                    i++;
                    continue;
                }

                if (inString)
                {
                    result.Append(c);
                    i++;
                    continue;
                }

                // The match is case-sensitive and relies on Normalize having upper-cased the text
                // first.
                if (i + 4 <= formula.Length &&
                    string.CompareOrdinal(formula, i, "TRUE", 0, 4) == 0)
                {
                    // The word must stand alone: TRUENAME, MY.TRUE and TRUE() are left as they
                    // are, while TRUE+1 becomes 1+1 and IF(A,TRUE,B) becomes IF(A,1,B).
                    bool leftOk = i == 0 || !IsNameChar(formula[i - 1]);
                    bool rightOk = i + 4 >= formula.Length ||
                                   !IsNameChar(formula[i + 4]) && formula[i + 4] != '(';
                    if (leftOk && rightOk)
                    {
                        result.Append('1');
                        i += 4;
                        continue;
                    }
                }

                if (i + 5 <= formula.Length &&
                    string.CompareOrdinal(formula, i, "FALSE", 0, 5) == 0)
                {
                    bool leftOk = i == 0 || !IsNameChar(formula[i - 1]);
                    bool rightOk = i + 5 >= formula.Length ||
                                   !IsNameChar(formula[i + 5]) && formula[i + 5] != '(';
                    if (leftOk && rightOk)
                    {
                        result.Append('0');
                        i += 5;
                        continue;
                    }
                }

                result.Append(c);
                i++;
            }

            return result.ToString();
        }

        private static bool IsNameChar(char c)
        {
            // char.IsLetterOrDigit also accepts accented and other Unicode letters, so those count
            // as name characters too.
            return char.IsLetterOrDigit(c) || c == '_' || c == '.';
        }

        private static bool IsOperator(char c)
        {
            foreach (char operatorChar in OperatorChars)
            {
                if (c == operatorChar)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool TryConvertToDouble(object value, out double result)
        {
            result = 0.0;
            if (value == null)
            {
                return false;
            }

            // Common numeric types convert directly; decimal goes through an explicit cast to
            // double, which can round a decimal with many digits.
            if (value is double)
            {
                result = (double)value;
                return true;
            }

            if (value is float)
            {
                result = (float)value;
                return true;
            }

            if (value is int)
            {
                result = (int)value;
                return true;
            }

            if (value is long)
            {
                result = (long)value;
                return true;
            }

            if (value is decimal)
            {
                result = (double)(decimal)value;
                return true;
            }

            if (value is bool)
            {
                return false;
            }

            // Every other value, strings and types such as short included, is read as invariant
            // text with NumberStyles.Float. That allows a sign, a decimal point, an exponent and
            // surrounding whitespace but no thousands separators, so "1,000" is not a number.
            return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
                NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        private static List<Token> Tokenize(string s)
        {
            List<Token> tokens = new List<Token>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];

                // Only the plain space is skipped; a tab or line break reaching this point makes
                // ReadAtom stop at once and the formula is rejected.
                if (c == ' ')
                {
                    i++;
                    continue;
                }

                if (c == '"')
                {
                    int j = i + 1;
                    // The token keeps its quotes and each doubled quote as written, so a string
                    // literal renders exactly as it appears.
                    StringBuilder text = new StringBuilder("\"");
                    while (j < s.Length)
                    {
                        if (s[j] == '"')
                        {
                            if (j + 1 < s.Length && s[j + 1] == '"')
                            {
                                text.Append("\"\"");
                                j += 2;
                                continue;
                            }

                            break;
                        }

                        text.Append(s[j]);
                        j++;
                    }

                    // Reaching the end with no closing quote, as in ="abc, throws.
                    if (j >= s.Length)
                    {
                        throw new FormatException("Unterminated string literal.");
                    }

                    text.Append('"');
                    tokens.Add(new Token { Kind = TokenKind.String, Text = text.ToString() });
                    i = j + 1;
                    continue;
                }

                if (c == '(')
                {
                    tokens.Add(new Token { Kind = TokenKind.LParen, Text = "(" });
                    i++;
                    continue;
                }

                if (c == ')')
                {
                    tokens.Add(new Token { Kind = TokenKind.RParen, Text = ")" });
                    i++;
                    continue;
                }

                if (c == ',')
                {
                    tokens.Add(new Token { Kind = TokenKind.Comma, Text = "," });
                    i++;
                    continue;
                }

                if (c == '<' || c == '>')
                {
                    // Two-character comparisons are read greedily: '<=', '>=' and '<>' become one
                    // token, while '><' stays two.
                    if (i + 1 < s.Length && (s[i + 1] == '=' || (c == '<' && s[i + 1] == '>')))
                    {
                        tokens.Add(new Token { Kind = TokenKind.Operator, Text = s.Substring(i, 2) });
                        i += 2;
                        continue;
                    }

                    tokens.Add(new Token { Kind = TokenKind.Operator, Text = c.ToString() });
                    i++;
                    continue;
                }

                // '%' and '=' are single-character operators here; the parser decides that '='
                // compares and '%' is a postfix.
                if ("+-*/^&=%".IndexOf(c) >= 0)
                {
                    tokens.Add(new Token { Kind = TokenKind.Operator, Text = c.ToString() });
                    i++;
                    continue;
                }

                // A number starts with a digit, or with a '.' followed by a digit as in .5; the
                // run then takes every further digit and dot, so 1.2.3 is one Number token whose
                // text CanonNumber cannot parse and so keeps.
                if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
                {
                    int j = i;
                    while (j < s.Length && (char.IsDigit(s[j]) || s[j] == '.'))
                    {
                        j++;
                    }

                    // An exponent needs a capital E and at least one digit, optionally after a
                    // sign: 15E-1 is one number, while in 15E the E stays behind and turns the run
                    // into an atom.
                    if (j < s.Length && s[j] == 'E' && j + 1 < s.Length &&
                        (char.IsDigit(s[j + 1]) || ((s[j + 1] == '+' || s[j + 1] == '-') &&
                        j + 2 < s.Length && char.IsDigit(s[j + 2]))))
                    {
                        j += s[j + 1] == '+' || s[j + 1] == '-' ? 2 : 1;
                        while (j < s.Length && char.IsDigit(s[j]))
                        {
                            j++;
                        }
                    }

                    // A digit run followed by ':', '!' or a letter is a reference such as 1:3 or
                    // part of a name, not a number.
                    if (j < s.Length && (s[j] == ':' || char.IsLetter(s[j]) || s[j] == '!'))
                    {
                        // ReadAtom restarts from the first digit, so the whole text, such as 1:3
                        // or 3D, becomes one atom.
                        int k = ReadAtom(s, i);
                        tokens.Add(new Token { Kind = TokenKind.Atom, Text = s.Substring(i, k - i) });
                        i = k;
                        continue;
                    }

                    tokens.Add(new Token { Kind = TokenKind.Number, Text = s.Substring(i, j - i) });
                    i = j;
                    continue;
                }

                // An array constant is kept whole so its separators are not read as operators.
                if (c == '{')
                {
                    // The constant is kept verbatim up to the first '}', so element order inside
                    // an array constant stays significant: {1,2} and {2,1} differ.
                    int close = s.IndexOf('}', i);
                    if (close < 0)
                    {
                        throw new FormatException("Unterminated array constant.");
                    }

                    tokens.Add(new Token { Kind = TokenKind.Atom, Text = s.Substring(i, close - i + 1) });
                    i = close + 1;
                    continue;
                }

                int atomEnd = ReadAtom(s, i);
                // Anything ReadAtom cannot start on, such as ';', '}' or a tab, is rejected here.
                if (atomEnd == i)
                {
                    throw new FormatException("Unexpected character '" + c + "'.");
                }

                tokens.Add(new Token { Kind = TokenKind.Atom, Text = s.Substring(i, atomEnd - i) });
                i = atomEnd;
            }

            return tokens;
        }

        // An atom runs to the next operator or delimiter; quoted sheet names and bracketed parts
        // are taken whole, so those stay one token.
        private static int ReadAtom(string s, int start)
        {
            int i = start;
            int bracketDepth = 0;
            while (i < s.Length)
            {
                char c = s[i];
                // A quote outside brackets takes everything up to its closing quote, doubled
                // quotes included, so 'MY SHEET'!A1 is one atom despite its space; an unclosed
                // quote takes the rest of the text.
                if (c == '\'' && bracketDepth == 0)
                {
                    int end = i + 1;
                    while (end < s.Length)
                    {
                        if (s[end] == '\'')
                        {
                            if (end + 1 < s.Length && s[end + 1] == '\'')
                            {
                                end += 2;
                                continue;
                            }

                            break;
                        }

                        end++;
                    }

                    i = Math.Min(end + 1, s.Length);
                    continue;
                }

                // Inside brackets every character is accepted, operators included, so
                // [BOOK.XLSX]DATA!A1 or TABLE[[#ALL],[COL1]] stays one atom.
                if (c == '[')
                {
                    bracketDepth++;
                    i++;
                    continue;
                }

                if (c == ']')
                {
                    // A ']' without an opening '[' is still taken into the atom and leaves the
                    // depth at zero.
                    if (bracketDepth > 0)
                    {
                        bracketDepth--;
                    }

                    i++;
                    continue;
                }

                if (bracketDepth > 0)
                {
                    i++;
                    continue;
                }

                // Among these, ':' joins a range such as A1:B2 and '!' follows a sheet prefix, so
                // SHEET1!A1:B2 is a single atom.
                if (char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == ':' ||
                    c == '!' || c == '$' || c == '#' || c == '?' ||
                    c == '\\')
                {
                    i++;
                    continue;
                }

                // A '/' continues an atom that starts with '#', so error values such as #N/A stay
                // one token.
                if (c == '/' && i > start && s[start] == '#')
                {
                    i++;
                    continue;
                }

                break;
            }

            return i;
        }

        private static string CanonNumber(string text)
        {
            double d;
            // Parsing and printing again in the round-trip "R" format removes spelling
            // differences: 1.50, 01.5 and 15E-1 all become 1.5, and 1E3 becomes 1000; text that
            // does not parse is kept unchanged.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            {
                return d.ToString("R", CultureInfo.InvariantCulture);
            }

            return text;
        }

        /// <summary>
        /// A rendered term: its sign and its body.
        /// </summary>
        private struct Signed
        {
            /// <summary>
            /// Sign is +1 or -1; keeping the minus apart from Body lets sums and products sort
            /// their terms by Body alone.
            /// </summary>
            public int Sign;
            public string Body;
        }

        private static string Render(Node node)
        {
            // Render is applied to the whole tree and to each call argument and comparison
            // operand, so a negative value anywhere prints as NEG(body): -A gives NEG(A).
            Signed result = RenderSigned(node);
            return result.Sign < 0 ? "NEG(" + result.Body + ")" : result.Body;
        }

        private static Signed RenderSigned(Node node)
        {
            Unary unary = node as Unary;
            if (unary != null)
            {
                Signed signedOperand = RenderSigned(unary.Operand);
                // '+' leaves the sign alone and '-' flips it, so -(-A) and +A both render as A;
                // only the parity of the minus signs counts.
                if (unary.Op == "-")
                {
                    signedOperand.Sign = -signedOperand.Sign;
                }

                return signedOperand;
            }

            // +/- chains render as ADD lists and */ chains as MUL lists; a unary minus only
            // flips the sign.
            Binary binary = node as Binary;
            if (binary != null && (binary.Op == "+" || binary.Op == "-"))
            {
                return RenderAdditive(binary);
            }

            if (binary != null && (binary.Op == "*" || binary.Op == "/"))
            {
                return RenderMultiplicative(binary);
            }

            return new Signed { Sign = 1, Body = RenderBody(node) };
        }

        /// <summary>
        /// Render a +/- chain as a sorted ADD list of signed terms. Terms whose body is a numeric
        /// zero are dropped when that leaves at least one term.
        /// </summary>
        private static Signed RenderAdditive(Binary chain)
        {
            List<Signed> terms = new List<Signed>();
            CollectTerms(chain, 1, terms);
            // Zeros are recognized by their rendered text, so 0, -0 and 0.0 (already 0 after
            // CanonNumber) are dropped, but an expression that merely evaluates to zero is not.
            // When every term is 0, as in 0+0, all are kept.
            List<Signed> kept = terms.Where(t => t.Body != "0").ToList();
            if (kept.Count > 0 && kept.Count < terms.Count)
            {
                terms = kept;
            }

            if (terms.Count == 1)
            {
                // A single remaining term keeps its sign and gets no ADD wrapper, so A+0 renders
                // exactly like A, and 0-A like -A.
                return terms[0];
            }

            // Terms sort by body in ordinal order, then by sign with minus first, so B+A and A+B
            // give the same list.
            terms.Sort((x, y) =>
            {
                int order = string.CompareOrdinal(x.Body, y.Body);
                return order != 0 ? order : x.Sign.CompareTo(y.Sign);
            });

            // When the first sorted term is negative, every sign is flipped and the whole sum is
            // returned negated, so a-b and -(b-a) render alike.
            int sign = 1;
            // B-A collects +B and -A, sorts them to -A,+B, flips them to +A,-B with sign -1, and
            // renders NEG(ADD(+A,-B)); A-B renders ADD(+A,-B), so the two stay apart.
            if (terms[0].Sign < 0)
            {
                sign = -1;
                for (int i = 0; i < terms.Count; i++)
                {
                    terms[i] = new Signed { Sign = -terms[i].Sign, Body = terms[i].Body };
                }
            }

            StringBuilder builder = new StringBuilder("ADD(");
            for (int i = 0; i < terms.Count; i++)
            {
                if (i > 0)
                {
                    builder.Append(',');
                }

                builder.Append(terms[i].Sign < 0 ? '-' : '+').Append(terms[i].Body);
            }

            builder.Append(')');
            return new Signed { Sign = sign, Body = builder.ToString() };
        }

        private static void CollectTerms(Node node, int sign, List<Signed> terms)
        {
            // Recurses through nested +/- nodes and unary signs, multiplying the signs, so
            // parenthesised groups flatten: A-(B-C) yields +A, -B and +C.
            Binary binary = node as Binary;
            if (binary != null && (binary.Op == "+" || binary.Op == "-"))
            {
                CollectTerms(binary.Left, sign, terms);
                CollectTerms(binary.Right, binary.Op == "-" ? -sign : sign, terms);
                return;
            }

            Unary unary = node as Unary;
            if (unary != null)
            {
                CollectTerms(unary.Operand, unary.Op == "-" ? -sign : sign, terms);
                return;
            }

            // Any other node is one term whose own sign multiplies in, so A-B*C and A+-B*C collect
            // the same terms.
            Signed term = RenderSigned(node);
            terms.Add(new Signed { Sign = term.Sign * sign, Body = term.Body });
        }

        /// <summary>
        /// Render a */ chain as a sorted MUL list of factors tagged '*' or '/'. Factors '*1' are
        /// dropped when that leaves at least one factor.
        /// </summary>
        private static Signed RenderMultiplicative(Binary chain)
        {
            List<KeyValuePair<char, string>> factors = new List<KeyValuePair<char, string>>();
            int sign = 1;
            CollectFactors(chain, '*', factors, ref sign);
            // A factor is neutral only when its rendered text is exactly 1, which after
            // CanonNumber includes 1.0, so A*1.0 renders as A.
            List<KeyValuePair<char, string>> withoutNeutral = factors
                .Where(f => f.Key != '*' || f.Value != "1").ToList();
            if (withoutNeutral.Count > 0 && withoutNeutral.Count < factors.Count)
            {
                factors = withoutNeutral;
            }

            // A lone '*' factor is returned bare, but a lone '/' factor keeps its MUL wrapper: 1/A
            // leaves only /A and renders MUL(/A).
            if (factors.Count == 1 && factors[0].Key == '*')
            {
                return new Signed { Sign = sign, Body = factors[0].Value };
            }

            // Factors sort by tag, '*' before '/' in ordinal order, then by body, so B*A and A*B
            // both give MUL(*A,*B), and A/B*C gives MUL(*A,*C,/B).
            factors.Sort((x, y) =>
            {
                int order = x.Key.CompareTo(y.Key);
                return order != 0 ? order : string.CompareOrdinal(x.Value, y.Value);
            });

            StringBuilder builder = new StringBuilder("MUL(");
            for (int i = 0; i < factors.Count; i++)
            {
                if (i > 0) builder.Append(',');
                builder.Append(factors[i].Key).Append(factors[i].Value);
            }

            builder.Append(')');
            return new Signed { Sign = sign, Body = builder.ToString() };
        }

        /// <summary>
        /// Flatten a */ chain into factors tagged with the operator that applies to them; each
        /// negative factor flips the sign of the whole product.
        /// </summary>
        private static void CollectFactors(Node node, char op,
            List<KeyValuePair<char, string>> factors, ref int sign)
        {
            Binary binary = node as Binary;
            if (binary != null && (binary.Op == "*" || binary.Op == "/"))
            {
                CollectFactors(binary.Left, op, factors, ref sign);
                // Dividing by a group inverts every factor in it: for A/(B/C) the right side is
                // collected under '/', so B gets '/' and C, divided again, gets '*', the same
                // factors as A*C/B.
                char rightOp = binary.Op == "/" ? (op == '*' ? '/' : '*') : op;
                CollectFactors(binary.Right, rightOp, factors, ref sign);
                return;
            }

            Signed factor = RenderSigned(node);
            // The signs of factors go to the product as a whole, so -A*-B has two negative factors
            // and renders like A*B.
            if (factor.Sign < 0) sign = -sign;
            factors.Add(new KeyValuePair<char, string>(op, factor.Body));
        }

        // Renders a node that is not a +/- or */ chain. Only = and <> and the commutative
        // functions have their operands ordered; every other operator keeps its written order.
        private static string RenderBody(Node node)
        {
            Leaf leaf = node as Leaf;
            if (leaf != null)
            {
                return leaf.Text;
            }

            // An empty argument slot renders as 0.
            if (node is Missing)
            {
                return "0";
            }

            Postfix postfix = node as Postfix;
            if (postfix != null)
            {
                // The operand is rendered through Render, so a negative operand stays inside: -A%
                // renders PCT(NEG(A)).
                return "PCT(" + Render(postfix.Operand) + ")";
            }

            Call call = node as Call;
            if (call != null)
            {
                // Each argument renders on its own through Render, so signs and chains inside
                // arguments are canonical too; the name is kept as written after upper-casing.
                List<string> argBodies = call.Args.Select(Render).ToList();
                if (CommutativeFunctions.Contains(call.Name))
                {
                    // The rendered arguments of a commutative function are sorted, so SUM(B1,A1)
                    // and SUM(A1,B1) both give SUM(A1,B1).
                    argBodies.Sort(StringComparer.Ordinal);
                }

                return call.Name + "(" + string.Join(",", argBodies) + ")";
            }

            Binary binary = node as Binary;
            if (binary != null)
            {
                // Both operands render before the operator is chosen, and the output is in prefix
                // form, so no precedence marks are needed: 2^3 gives POW(2,3).
                string l = Render(binary.Left);
                string r = Render(binary.Right);
                switch (binary.Op)
                {
                    case "^":
                        return "POW(" + l + "," + r + ")";
                    case "&":
                        return "CAT(" + l + "," + r + ")";
                    case "<>":
                    case "=":
                        {
                            // Equality and inequality sort their two rendered operands, so A1=B1
                            // and B1=A1 both give EQ(A1,B1).
                            bool leftFirst = string.CompareOrdinal(l, r) <= 0;
                            return (binary.Op == "=" ? "EQ(" : "NE(") +
                                (leftFirst ? l + "," + r : r + "," + l) + ")";
                        }
                    // '>' and '>=' swap their operands into LT and LE, so A>B renders exactly like
                    // B<A and A>=B like B<=A.
                    case "<":
                        return "LT(" + l + "," + r + ")";
                    case ">":
                        return "LT(" + r + "," + l + ")";
                    case "<=":
                        return "LE(" + l + "," + r + ")";
                    case ">=":
                        return "LE(" + r + "," + l + ")";
                    default:
                        return "BIN" + binary.Op + "(" + l + "," + r + ")";
                }
            }

            // Reached only for a node type none of the checks above handles; the FormatException
            // makes Canonicalize return null.
            throw new FormatException("Unknown node.");
        }
    }
}
