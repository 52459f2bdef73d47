using System.Security.Cryptography;
using Windows.ApplicationModel.DataTransfer;

namespace FendeTro.Services;

/// <summary>
/// Makes easy-to-type passphrases: four plain words picked at random, joined by dashes, with a
/// two-digit number at the end.
/// </summary>
public static class PassphraseMaker
{
    private const int WordCount = 4;

    private static readonly string[] Words =
    (
        "acorn anchor apple arrow autumn badge bakery bamboo banjo barley basket beacon beetle berry " +
        "bicycle blanket blossom border bottle bramble breeze brick bridge bucket buffalo butter cabin " +
        "cactus camera candle canoe canyon carpet carrot castle cedar cherry chimney cinnamon circle " +
        "clover cobalt coconut comet copper cotton cousin cricket crystal cushion dancer daisy desert " +
        "dolphin donkey dragon drizzle eagle easel echo elbow ember engine falcon feather fennel fiddle " +
        "finch forest fossil fountain garden garlic giraffe glacier glider goblet granite gravel guitar " +
        "hammock harbor harvest hazel helmet heron hickory honey horizon iceberg igloo island ivory jacket " +
        "jasmine jelly jigsaw jungle kettle kitten koala ladder lagoon lantern lemon lentil library " +
        "lighthouse lily lobster locket lotus magnet mango maple marble meadow melody mitten monsoon " +
        "mosaic muffin mustard napkin nectar nickel noodle nutmeg oasis octopus olive orchard otter " +
        "paddle pancake panda paper parrot pebble pepper piano pillow pine planet pocket pony poppy " +
        "puzzle quartz quilt rabbit radish rainbow raven ribbon river robin rocket saddle saffron sailor " +
        "salmon sandal satchel scarf seashell shadow shovel silver sparrow spinach spruce squirrel " +
        "statue sunset sweater tablet teapot thimble thunder tiger timber tomato topaz tractor trumpet " +
        "tulip turnip turtle umbrella valley velvet violet volcano wagon walnut walrus whistle willow " +
        "window winter wizard yogurt zebra zipper"
    ).Split(' ');

    /// <summary>Shown beside a new passphrase.</summary>
    public static string StrengthNote =>
        $"This passphrase is {WordCount} random words and a number: about {(int)Bits} bits of strength, " +
        "long enough to be hard to guess and easy to type.";

    private static double Bits => WordCount * Math.Log2(Words.Length) + Math.Log2(100);

    public static string Make()
    {
        var picked = Enumerable.Range(0, WordCount).Select(_ => Words[RandomNumberGenerator.GetInt32(Words.Length)]);
        return string.Join("-", picked) + "-" + RandomNumberGenerator.GetInt32(10, 100);
    }

    /// <summary>Makes a passphrase and puts it on the clipboard, ready to paste.</summary>
    public static string MakeAndCopy()
    {
        var phrase = Make();
        var package = new DataPackage();
        package.SetText(phrase);
        Clipboard.SetContent(package);
        return phrase;
    }
}
