namespace TwistedCube.UI;

/// <summary>Pictograms used in place of text labels on buttons, rows and screens.</summary>
public enum Icon
{
    // — verbs (the puzzle buttons) —
    Menu, Hint, Restart, More, Close, Undo, Redo, Solve, Rewind, Learn, Stats, Settings, Modes,
    // — the landing travels —
    Eye, Home, Play, Reset, Quit, Scramble, Check,
    // — controls / nav —
    Back, ChevronLeft, ChevronRight,
    // — settings glyphs —
    Lock, Speaker, Music, Globe, Fullscreen,
    // — small functional glyphs —
    Trophy, Medal, Hourglass, Flag, Pin, Sun, Leaf, Keyboard,
    Palette, Accessibility,   // settings rows
    Brush, Search, Purse,     // coin-wallet rows
}

/// <summary>The backdrop every dialog / screen is built on.</summary>
public enum Surface { Parchment, Wood, Brass, Well, Note, Ribbon, Wax, Iron, Slate, Cork, Leather }
public enum TextAlign { Left, Center, Right }
