/*
 * Checks that the config text parser and writer agree. Parsing must handle comments, both line
 * endings, braces on the same line as values, and repeated keys. Text that is written, parsed and
 * written again must come out unchanged.
 */
using System.Linq;
using ColonyAddonCreator;
using Xunit;

public class CfgTests
{
    [Fact]
    public void ParseReadsCommentsBracesOnValueLinesAndRepeatedKeys()
    {
        // The input mixes "\r\n" with "\n" and puts a "//" note after a value. INPUT opens on a
        // key line, and COLONY_TECH starts right after a closing brace.
        CfgNode root = Cfg.Parse("// head\r\nCOLONY_STRUCTURE { name = Dome // a note\n tag = a\n tag = b\n INPUT { resource = Ore\n rate = 2 } OUTPUT\n {\n  resource = Kits\n }\n} COLONY_TECH { id = t }\n");
        Assert.Equal(new[] { "COLONY_STRUCTURE", "COLONY_TECH" }, root.Nodes.Select(n => n.Name));
        CfgNode s = root.Nodes[0];
        Assert.Equal("Dome", s.Get("name"));
        Assert.Equal(new[] { "a", "b" }, s.GetAll("tag"));
        Assert.Equal(2.0, s.NodesNamed("INPUT").Single().GetDouble("rate", 0));
        Assert.Equal("Kits", s.NodesNamed("OUTPUT").Single().Get("resource"));
        Assert.Equal("t", root.Nodes[1].Get("id"));
    }

    [Fact]
    public void WrittenTextParsesBackToTheSameText()
    {
        CfgNode n = new CfgNode("A").Add("k", "x { y } // z").Add("k", "2");
        n.AddNode("B").Add("m", "n");
        string text = Cfg.Write(new[] { n, new CfgNode("C") }, "line 1\nline 2");
        CfgNode back = Cfg.Parse(text);
        Assert.Equal(text, Cfg.Write(back.Nodes, "line 1\nline 2"));
        // A value can't hold braces or "//", so they come back as parentheses and a single slash.
        Assert.Equal(new[] { "x ( y ) / z", "2" }, back.Nodes[0].GetAll("k"));
    }
}
