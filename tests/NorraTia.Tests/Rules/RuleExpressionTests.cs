/*
 * Exercises the rule language end to end. ExpressionParser turns text into a node tree, and
 * ExpressionEvaluator runs it against a RuleEvaluationContext whose elements and collections wrap
 * BlockState through BlockStateAdapter. The tests show that keywords are case-insensitive, list
 * literals accept single and double quotes, and collection operators bind an iterator name to each
 * element and can nest. Malformed text both throws from Parse and fails TryParse with a message
 * that gives its position.
 */
using NorraTia.Application.Rules.Evaluation;
using NorraTia.Application.Rules.Parsing;
using NorraTia.Application.Rules.StateAdapters;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Tests.Rules;

public class RuleExpressionTests
{
    /// <summary>
    /// Registers the first block as the element named block and all blocks as the collection named
    /// blocks. An empty call throws, because blocks[0] is read unconditionally.
    /// </summary>
    private static RuleEvaluationContext ContextWith(params BlockStateAdapter[] blocks)
    {
        var context = new RuleEvaluationContext();
        context.RegisterElement("block", blocks[0]);
        context.RegisterCollection("blocks", blocks);
        return context;
    }

    [Fact]
    public void Rule_text_parses_and_evaluates_against_block_state()
    {
        // With a speed limit of 20, 20 * 2 + 5 = 45 just meets >= 45, so that term holds, and the
        // result depends on occupancy and the element type test.
        var node = new ExpressionParser().Parse(
            "block.occupied and block.speedLimit * 2 + 5 >= 45 AND block.element_type IN ['Siding', \"Mainline\"]");
        var state = BlockState.CreateEmpty();
        state.SetSpeedLimit(20);
        state.Occupy(Guid.NewGuid());
        var context = ContextWith(new BlockStateAdapter(Guid.NewGuid(), state));
        var evaluator = new ExpressionEvaluator();

        Assert.Equal(true, evaluator.Evaluate(node, context));

        // Clearing the block makes block.occupied false, which alone makes the whole conjunction
        // false.
        state.Clear();
        Assert.Equal(false, evaluator.Evaluate(node, context));
    }

    [Fact]
    public void Collection_operators_bind_the_iterator_to_each_element()
    {
        var free = BlockState.CreateEmpty();
        var held = BlockState.CreateEmpty();
        held.Occupy(Guid.NewGuid());
        var context = ContextWith(new BlockStateAdapter(Guid.NewGuid(), free), new BlockStateAdapter(Guid.NewGuid(), held));
        var parser = new ExpressionParser();
        var evaluator = new ExpressionEvaluator();

        Assert.Equal(true, evaluator.Evaluate(parser.Parse("ANY(b IN blocks : b.occupied)"), context));
        Assert.Equal(false, evaluator.Evaluate(parser.Parse("all(b in blocks : b.occupied)"), context));
        // COUNT takes the collection name alone, with no iterator.
        Assert.Equal(2, evaluator.Evaluate(parser.Parse("COUNT(blocks)"), context));
        // -1 > 0 is false, so the inner test reduces to b.occupied. held is occupied, so NONE is
        // false and NOT makes it true.
        Assert.Equal(true, evaluator.Evaluate(parser.Parse("NOT NONE(b IN blocks : b.occupied OR -1 > 0)"), context));
    }

    [Fact]
    public void A_nested_collection_test_sees_the_collections_and_the_outer_iterator()
    {
        var held = BlockState.CreateEmpty();
        held.Occupy(Guid.NewGuid());
        var context = ContextWith(new BlockStateAdapter(Guid.NewGuid(), BlockState.CreateEmpty()), new BlockStateAdapter(Guid.NewGuid(), held));
        // Only held is occupied, so the pair a = held, b = held satisfies the inner test. The
        // inner body can see both the outer iterator a and the collection.
        var node = new ExpressionParser().Parse("ANY(a IN blocks : ANY(b IN blocks : a.occupied AND b.occupied))");

        Assert.Equal(true, new ExpressionEvaluator().Evaluate(node, context));
    }

    /// <summary>
    /// Covers a trailing operator, an unclosed parenthesis and a &gt;&gt; token, each of which must
    /// be rejected.
    /// </summary>
    [Theory]
    [InlineData("block.occupied AND")]
    [InlineData("(1 + 2")]
    [InlineData("block.speedLimit >> 3")]
    public void Malformed_rule_text_is_rejected(string text)
    {
        var parser = new ExpressionParser();

        Assert.Throws<ExpressionParseException>(() => parser.Parse(text));
        Assert.False(parser.TryParse(text, out var node, out var error));
        Assert.Null(node);
        Assert.StartsWith("Parse error: line 1:", error);
    }
}
