namespace TwistedCube.Audio;

/// <summary>In AudioManager.Config's order: the number picks the voice.</summary>
public enum Sfx
{
    Click, Hover, Slide, Snap, Solve, Open, Close, Toggle, Tick, Error, Boom, Whoosh, Pop, Crackle, Fanfare,
    SnapGlass, SnapMetal, SnapPlastic,
}
