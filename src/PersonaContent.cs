namespace Lanvodex;

/// <summary>Persona block, context-label names and kids-mode block.</summary>
public record PersonaContent(string PersonaBlock, string ContextLabelName, string ContextsSeenLabelName, string KidsModeBlock);
