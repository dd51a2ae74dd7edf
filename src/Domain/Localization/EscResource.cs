/*
 * Declares an empty class with no members; only the type itself is provided.
 */
namespace Jalrizo.Esc.Localization;

public class EscResource;
