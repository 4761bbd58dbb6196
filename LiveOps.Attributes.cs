/*
 * The attribute records that LiveOps hands to Remote Config with each fetch. The game sends no user or
 * app attributes, so both are empty.
 */
public static partial class LiveOps
{
    public struct UserAttributes { }

    public struct AppAttributes { }
}
