/*
 * Turns a rule expression string into the ExpressionNode tree in two passes. First the generated
 * lexer and parser build an ANTLR parse tree, while one shared listener gathers the syntax errors
 * from both. Only if no errors were gathered does a private visitor walk that tree top down, one
 * override per grammar rule, returning AST nodes. Chains of same-level operators are folded left
 * to right, so they associate to the left, and string literals are unquoted with backslash escapes
 * resolved. Parse throws on failure; TryParse reports the message instead.
 */
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;
using NorraTia.Application.Rules.Grammar;
using System.Globalization;

namespace NorraTia.Application.Rules.Parsing;

/// <summary>
/// Parses a PelvaVanRules expression string into the <see cref="ExpressionNode"/> AST.
/// Wraps the ANTLR-generated lexer/parser and converts the ANTLR parse tree into
/// the project's hand-written AST via a visitor.
/// </summary>
public sealed class ExpressionParser
{
    /// <summary>
    /// Parses an expression. Throws <see cref="ExpressionParseException"/> on syntax error.
    /// </summary>
    public ExpressionNode Parse(string expression)
    {
        // Null is rejected before ANTLR sees it, so it surfaces as ArgumentNullException rather
        // than a parse error; TryParse still turns it into a false result through its general
        // catch.
        ArgumentNullException.ThrowIfNull(expression);

        // Use a collecting error listener so callers get all syntax errors at once
        var errorListener = new CollectingErrorListener();

        var inputStream = new AntlrInputStream(expression);
        var lexer = new PelvaVanRulesLexer(inputStream);
        // Removing the default listeners keeps ANTLR from writing errors to console output and
        // sends lexer errors, which arrive with an int offending symbol, into the same list as
        // parser errors.
        lexer.RemoveErrorListeners();
        lexer.AddErrorListener(errorListener);

        var tokenStream = new CommonTokenStream(lexer);
        var parser = new PelvaVanRulesParser(tokenStream);
        // Same routing for the parser, whose errors arrive with an IToken offending symbol, so
        // both kinds end up in one ordered list.
        parser.RemoveErrorListeners();
        parser.AddErrorListener(errorListener);

        // Drive the parser via the start rule
        var parseTree = parser.expression();

        if (errorListener.Errors.Count > 0)
        {
            throw new ExpressionParseException(
                "Parse error: " + string.Join("; ", errorListener.Errors));
        }

        var visitor = new AstBuildingVisitor();
        // The base visitor's default result for a reference type is null, so a rule with no
        // producing override would yield null here; that case is turned into a parse error rather
        // than returned.
        ExpressionNode? ast = visitor.Visit(parseTree);

        if (ast is null)
        {
            throw new ExpressionParseException("Parse error: visitor produced no AST");
        }

        return ast;
    }

    /// <summary>
    /// Attempts to parse a string. Returns false and the error message on failure.
    /// </summary>
    public bool TryParse(string expression, out ExpressionNode? node, out string? error)
    {
        // Beyond ExpressionParseException, the general catch also takes ArgumentNullException for
        // null input and OverflowException from out-of-range numeric literals, so this method
        // reports failure instead of throwing for these.
        try
        {
            node = Parse(expression);
            error = null;
            return true;
        }
        catch (ExpressionParseException ex)
        {
            node = null;
            error = ex.Message;
            return false;
        }
        catch (Exception ex)
        {
            node = null;
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Implements both listener interfaces because the lexer reports int symbols and the parser
    /// reports tokens. Both overloads format "line L:C msg", with ANTLR's zero-based column.
    /// </summary>
    private sealed class CollectingErrorListener : IAntlrErrorListener<IToken>, IAntlrErrorListener<int>
    {
        public List<string> Errors { get; } = new();

        public void SyntaxError(
            TextWriter output,
            IRecognizer recognizer,
            IToken offendingSymbol,
            int line,
            int charPositionInLine,
            string msg,
            RecognitionException e)
        {
            Errors.Add($"line {line}:{charPositionInLine} {msg}");
        }

        public void SyntaxError(
            TextWriter output,
            IRecognizer recognizer,
            int offendingSymbol,
            int line,
            int charPositionInLine,
            string msg,
            RecognitionException e)
        {
            Errors.Add($"line {line}:{charPositionInLine} {msg}");
        }
    }

    /// <summary>
    /// The override call chain runs or, and, not, membership, comparison, addition, multiplication,
    /// unary, primary, so each level binds tighter than the one calling it. Every override returns
    /// an ExpressionNode.
    /// </summary>
    private sealed class AstBuildingVisitor : PelvaVanRulesBaseVisitor<ExpressionNode>
    {
        public override ExpressionNode VisitExpression(PelvaVanRulesParser.ExpressionContext context)
        {
            return Visit(context.orExpression());
        }

        public override ExpressionNode VisitOrExpression(PelvaVanRulesParser.OrExpressionContext context)
        {
            var operands = context.andExpression();
            // At least one operand always exists; a single operand passes through unchanged. "a OR
            // b OR c" folds to Or(Or(a, b), c).
            ExpressionNode left = Visit(operands[0]);
            for (int i = 1; i < operands.Length; i++)
            {
                left = new BinaryOpNode
                {
                    Left = left,
                    Operator = BinaryOperator.Or,
                    Right = Visit(operands[i])
                };
            }
            return left;
        }

        public override ExpressionNode VisitAndExpression(PelvaVanRulesParser.AndExpressionContext context)
        {
            var operands = context.notExpression();
            // Same left fold as OR, one level tighter, so "a OR b AND c" yields Or(a, And(b, c)).
            ExpressionNode left = Visit(operands[0]);
            for (int i = 1; i < operands.Length; i++)
            {
                left = new BinaryOpNode
                {
                    Left = left,
                    Operator = BinaryOperator.And,
                    Right = Visit(operands[i])
                };
            }
            return left;
        }

        public override ExpressionNode VisitNotExpression(PelvaVanRulesParser.NotExpressionContext context)
        {
            // NOT recurses into its own rule, so "NOT NOT x" gives two nested Not nodes.
            if (context.NOT() is not null)
            {
                return new UnaryOpNode
                {
                    Operator = UnaryOperator.Not,
                    Operand = Visit(context.notExpression()!)
                };
            }
            return Visit(context.membership()!);
        }

        public override ExpressionNode VisitMembership(PelvaVanRulesParser.MembershipContext context)
        {
            var comparisons = context.comparison();
            // Without a keyword the rule is just one comparison, passed through; with one there
            // are exactly two comparisons.
            if (context.membershipOp() is null)
            {
                return Visit(comparisons[0]);
            }

            // The keyword is matched ignoring case; the only other one is CONTAINS.
            MembershipOperator op = context.membershipOp()!.GetText().Equals("IN", StringComparison.OrdinalIgnoreCase)
                ? MembershipOperator.In
                : MembershipOperator.Contains;

            // The left operand always goes to Value and the right to Collection, whichever keyword
            // was used.
            return new MembershipNode
            {
                Value = Visit(comparisons[0]),
                Operator = op,
                Collection = Visit(comparisons[1])
            };
        }

        public override ExpressionNode VisitComparison(PelvaVanRulesParser.ComparisonContext context)
        {
            var operands = context.addition();
            // Comparisons do not chain: one operator at most, so at most two addition operands.
            if (context.comparisonOp() is null)
            {
                return Visit(operands[0]);
            }

            // The default arm throws for any operator text not in the table above, rather than
            // picking a fallback.
            ComparisonOperator op = context.comparisonOp()!.GetText() switch
            {
                "==" => ComparisonOperator.Equal,
                "!=" => ComparisonOperator.NotEqual,
                ">" => ComparisonOperator.GreaterThan,
                ">=" => ComparisonOperator.GreaterThanOrEqual,
                "<" => ComparisonOperator.LessThan,
                "<=" => ComparisonOperator.LessThanOrEqual,
                var other => throw new ExpressionParseException($"Unknown comparison operator: {other}")
            };

            return new ComparisonNode
            {
                Left = Visit(operands[0]),
                Operator = op,
                Right = Visit(operands[1])
            };
        }

        public override ExpressionNode VisitAddition(PelvaVanRulesParser.AdditionContext context)
        {
            var operands = context.multiplication();
            ExpressionNode left = Visit(operands[0]);

            for (int i = 1; i < operands.Length; i++)
            {
                // Children alternate operand, operator, operand, so operator i sits at index 2i-1.
                // For "a - b + c" the children are [a, -, b, +, c]: i=1 reads "-", i=2 reads "+",
                // giving Add(Subtract(a, b), c).
                IParseTree opToken = context.children[i * 2 - 1];
                // Any operator text other than "+" maps to Subtract.
                BinaryOperator op = opToken.GetText() switch
                {
                    "+" => BinaryOperator.Add,
                    _ => BinaryOperator.Subtract
                };

                left = new BinaryOpNode
                {
                    Left = left,
                    Operator = op,
                    Right = Visit(operands[i])
                };
            }

            return left;
        }

        public override ExpressionNode VisitMultiplication(PelvaVanRulesParser.MultiplicationContext context)
        {
            var operands = context.unary();
            ExpressionNode left = Visit(operands[0]);

            for (int i = 1; i < operands.Length; i++)
            {
                IParseTree opToken = context.children[i * 2 - 1];
                // Uses the same child indexing as addition; "a / b % c" yields Modulo(Divide(a,
                // b), c).
                BinaryOperator op = opToken.GetText() switch
                {
                    "*" => BinaryOperator.Multiply,
                    "/" => BinaryOperator.Divide,
                    "%" => BinaryOperator.Modulo,
                    var other => throw new ExpressionParseException($"Unknown multiplicative operator: {other}")
                };

                left = new BinaryOpNode
                {
                    Left = left,
                    Operator = op,
                    Right = Visit(operands[i])
                };
            }

            return left;
        }

        public override ExpressionNode VisitUnary(PelvaVanRulesParser.UnaryContext context)
        {
            // Unary minus recurses, so two minus signs give nested Negate nodes.
            if (context.MINUS() is not null)
            {
                return new UnaryOpNode
                {
                    Operator = UnaryOperator.Negate,
                    Operand = Visit(context.unary()!)
                };
            }
            return Visit(context.primary()!);
        }

        public override ExpressionNode VisitPrimary(PelvaVanRulesParser.PrimaryContext context)
        {
            // Children are tried in this order and the first present one wins. A parenthesised
            // expression is checked last and returns its inner node directly, so parentheses leave
            // no node of their own.
            if (context.literal() is { } lit) return Visit(lit);
            if (context.collectionOp() is { } opCtx) return Visit(opCtx);
            if (context.functionCall() is { } fn) return Visit(fn);
            if (context.propertyAccess() is { } prop) return Visit(prop);
            if (context.listLiteral() is { } list) return Visit(list);
            if (context.expression() is { } expr) return Visit(expr);

            throw new ExpressionParseException("Unknown primary expression");
        }

        public override ExpressionNode VisitLiteral(PelvaVanRulesParser.LiteralContext context)
        {
            if (context.INTEGER() is { } intTok)
            {
                string text = intTok.GetText();
                // Invariant culture makes parsing independent of the host locale. Digits beyond
                // int range throw OverflowException, which Parse does not wrap.
                return new LiteralNode { Value = int.Parse(text, CultureInfo.InvariantCulture), LiteralType = LiteralType.Integer };
            }
            if (context.DECIMAL() is { } decTok)
            {
                // Invariant culture means "1.5" always parses as one and a half, whatever the
                // current locale's decimal separator.
                return new LiteralNode { Value = decimal.Parse(decTok.GetText(), CultureInfo.InvariantCulture), LiteralType = LiteralType.Decimal };
            }
            if (context.STRING() is { } strTok)
            {
                string raw = strTok.GetText();
                // The token text still includes its surrounding quotes, which are stripped here.
                string content = UnquoteString(raw);
                return new LiteralNode { Value = content, LiteralType = LiteralType.String };
            }
            if (context.TRUE() is not null) return new LiteralNode { Value = true, LiteralType = LiteralType.Boolean };
            if (context.FALSE() is not null) return new LiteralNode { Value = false, LiteralType = LiteralType.Boolean};
            // The null literal stores a null Value and relies on LiteralType.Null to tell it
            // apart.
            if (context.NULL() is not null) return new LiteralNode { Value = null, LiteralType = LiteralType.Null };

            throw new ExpressionParseException("Unknown literal form");
        }

        public override ExpressionNode VisitPropertyAccess(PelvaVanRulesParser.PropertyAccessContext context)
        {
            // Each IDENTIFIER's text becomes one segment, in source order, with no case folding.
            string[] segments = context.IDENTIFIER()
                .Select(t => t.GetText())
                .ToArray();
            return new PropertyAccessNode { PathSegments = segments };
        }

        public override ExpressionNode VisitFunctionCall(PelvaVanRulesParser.FunctionCallContext context)
        {
            // Arguments are visited in source order; a call with none gets an empty array.
            string name = context.IDENTIFIER().GetText();
            var args = context.expression()
                .Select(e => Visit(e))
                .ToArray();
            return new FunctionCallNode { FunctionName = name, Arguments = args };
        }

        public override ExpressionNode VisitCollectionOp(PelvaVanRulesParser.CollectionOpContext context)
        {
            // COUNT carries no iterator or predicate, so it gets the "_" name and a null
            // Predicate, which the validator skips.
            if (context.COUNT() is not null)
            {
                return new CollectionOpNode
                {
                    Operator = CollectionOperator.Count,
                    IteratorName = "_",
                    Source = Visit(context.collectionSource()!),
                    Predicate = null
                };
            }

            // ANY, ALL and NONE bind the named iterator over the source and test the predicate
            // expression.
            CollectionOperator op = context.ANY() is not null ? CollectionOperator.Any
                : context.ALL() is not null ? CollectionOperator.All
                : context.NONE() is not null ? CollectionOperator.None
                : throw new ExpressionParseException("Unknown collection operator");

            return new CollectionOpNode
            {
                Operator = op,
                IteratorName = context.IDENTIFIER().GetText(),
                Source = Visit(context.collectionSource()!),
                Predicate = Visit(context.expression()!)
            };
        }

        public override ExpressionNode VisitCollectionSource(PelvaVanRulesParser.CollectionSourceContext context)
        {
            // Collection sources are only property paths, so a source is always a
            // PropertyAccessNode.
            return Visit(context.propertyAccess());
        }

        public override ExpressionNode VisitListLiteral(PelvaVanRulesParser.ListLiteralContext context)
        {
            var elements = context.expression()
                .Select(e => Visit(e))
                .ToArray();
            return new ListNode { Elements = elements };
        }

        private static string UnquoteString(string raw)
        {
            // Text shorter than two characters, or not wrapped in one matching pair of single or
            // double quotes, is returned unchanged.
            if (raw.Length < 2)
            {
                return raw;
            }
            char quote = raw[0];
            if ((quote != '"' && quote != '\'') || raw[^1] != quote)
            {
                return raw;
            }

            // Example: 'it\'s' gives inner it\'s and result it's. An unknown escape such as \q
            // keeps just q, and a lone trailing backslash is kept as is because no character
            // follows it.
            var inner = raw.AsSpan(1, raw.Length - 2);
            var sb = new System.Text.StringBuilder(inner.Length);
            for (int i = 0; i < inner.Length; i++)
            {
                char c = inner[i];
                if (c == '\\' && i + 1 < inner.Length)
                {
                    char next = inner[i + 1];
                    char unescaped = next switch
                    {
                        'n' => '\n',
                        'r' => '\r',
                        't' => '\t',
                        '\\' => '\\',
                        '"' => '"',
                        '\'' => '\'',
                        '0' => '\0',
                        _ => next
                    };
                    sb.Append(unescaped);
                    // Skips the character just consumed as the escape target.
                    i++;
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
