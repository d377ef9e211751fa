namespace BrameMex.AppKit.Terms;

/// <summary>Why the gate appears: not at all, for a first acceptance, or because the terms changed.</summary>
public enum TermsMode { None, New, Changed }

/// <summary>What a block of the terms text is, so whoever draws it can style it.</summary>
public enum TermsBlockKind { Title, Heading, Paragraph, Bullets }
