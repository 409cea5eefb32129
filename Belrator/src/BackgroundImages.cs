/*
 * Holds a fixed, read-only list of eight relative image paths in the Radio resources folder,
 * shared as one static list across the program.
 */
using System.Collections.Generic;

internal static class BackgroundImages
{
    public static readonly IReadOnlyList<string> BackgroundImagePaths = new[]
    {
        "Resources/Images/Radio/desk.jpg",
        "Resources/Images/Radio/cafe.jpg",
        "Resources/Images/Radio/rooftop.jpg",
        "Resources/Images/Radio/cabin.jpg",
        "Resources/Images/Radio/attic.jpg",
        "Resources/Images/Radio/greenhouse.jpg",
        "Resources/Images/Radio/seaside.jpg",
        "Resources/Images/Radio/campfire.jpg",
    };
}
