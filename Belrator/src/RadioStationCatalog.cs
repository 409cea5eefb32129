/*
 * Fixed, read-only list of three internet radio entries; each KeyedItem is built from a key, a
 * name, a short description, a stream address and a site address.
 */
using System.Collections.Generic;

internal static class RadioStationCatalog
{
    public static readonly IReadOnlyList<KeyedItem> Stations = new KeyedItem[]
    {
        new KeyedItem("reyfm-lofi", "REYFM #lofi", "Lofi beats", "https://listen.reyfm.de/lofi_192kbps.mp3", "https://www.reyfm.de/"),
        new KeyedItem("kalizo-lofi", "Kalizo Radio Lo-fi", "Lofi jazz", "https://streams.dez.ovh/listen/chillofi/radio.mp3", "https://kalizoradio.com/radio/lofi/"),
        new KeyedItem("0nlineradio-lofi", "0nlineradio LO-FI", "Lofi beats", "https://stream.0nlineradio.com/lo-fi", "https://www.0nlineradio.com/"),
    };
}
