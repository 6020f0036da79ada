/*
 * Declares three alignment options and two guide link kinds, Node and Inert.
 */
namespace DiskAnalyzer.Amiga.Formats;

public enum GuideAlign { Left, Center, Right }
public enum GuideLinkKind { Node, Inert }
