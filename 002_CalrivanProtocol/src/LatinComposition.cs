namespace Calrivan.Protocol;

/// <summary>
/// Holds two tables that work together. Marks gives each known combining mark its canonical
/// combining class, and Pairs gives every (base, mark) pair that joins into one precomposed
/// character. Every mark used in Pairs appears in Marks, and every mark in Marks is used by at
/// least one pair. A pair added with a mark missing from Marks leaves that mark without a class, so
/// add the mark there too.
/// </summary>
internal static class LatinComposition
{
    // The combining marks with their canonical combining class, ordered by code point.
    public static readonly (char Mark, byte Position)[] Marks =
    [
        ('̀', 230), // combining grave accent                230 above
        ('́', 230), // combining acute accent                230 above
        ('̂', 230), // combining circumflex accent           230 above
        ('̃', 230), // combining tilde                       230 above
        ('̄', 230), // combining macron                      230 above
        ('̆', 230), // combining breve                       230 above
        ('̇', 230), // combining dot above                   230 above
        ('̈', 230), // combining diaeresis                   230 above
        ('̉', 230), // combining hook above                  230 above
        ('̊', 230), // combining ring above                  230 above
        ('̋', 230), // combining double acute accent         230 above
        ('̌', 230), // combining caron                       230 above
        ('̏', 230), // combining double grave accent         230 above
        ('̑', 230), // combining inverted breve              230 above
        ('̛', 216), // combining horn                        216 attached above right
        ('̣', 220), // combining dot below                   220 below
        ('̤', 220), // combining diaeresis below             220 below
        ('̥', 220), // combining ring below                  220 below
        ('̦', 220), // combining comma below                 220 below
        ('̧', 202), // combining cedilla                     202 attached below
        ('̨', 202), // combining ogonek                      202 attached below
        ('̭', 220), // combining circumflex accent below     220 below
        ('̮', 220), // combining breve below                 220 below
        ('̰', 220), // combining tilde below                 220 below
        ('̱', 220), // combining macron below                220 below
    ];

    // Every pair in the table: (Latin base, combining mark, precomposed
    // character), ordered by the precomposed character.
    public static readonly (char Base, char Mark, char Composite)[] Pairs =
    [
        ('A', '̀', 'À'), // combining grave accent
        ('A', '́', 'Á'), // combining acute accent
        ('A', '̂', 'Â'), // combining circumflex accent
        ('A', '̃', 'Ã'), // combining tilde
        ('A', '̈', 'Ä'), // combining diaeresis
        ('A', '̊', 'Å'), // combining ring above
        ('C', '̧', 'Ç'), // combining cedilla
        ('E', '̀', 'È'), // combining grave accent
        ('E', '́', 'É'), // combining acute accent
        ('E', '̂', 'Ê'), // combining circumflex accent
        ('E', '̈', 'Ë'), // combining diaeresis
        ('I', '̀', 'Ì'), // combining grave accent
        ('I', '́', 'Í'), // combining acute accent
        ('I', '̂', 'Î'), // combining circumflex accent
        ('I', '̈', 'Ï'), // combining diaeresis
        ('N', '̃', 'Ñ'), // combining tilde
        ('O', '̀', 'Ò'), // combining grave accent
        ('O', '́', 'Ó'), // combining acute accent
        ('O', '̂', 'Ô'), // combining circumflex accent
        ('O', '̃', 'Õ'), // combining tilde
        ('O', '̈', 'Ö'), // combining diaeresis
        ('U', '̀', 'Ù'), // combining grave accent
        ('U', '́', 'Ú'), // combining acute accent
        ('U', '̂', 'Û'), // combining circumflex accent
        ('U', '̈', 'Ü'), // combining diaeresis
        ('Y', '́', 'Ý'), // combining acute accent
        ('a', '̀', 'à'), // combining grave accent
        ('a', '́', 'á'), // combining acute accent
        ('a', '̂', 'â'), // combining circumflex accent
        ('a', '̃', 'ã'), // combining tilde
        ('a', '̈', 'ä'), // combining diaeresis
        ('a', '̊', 'å'), // combining ring above
        ('c', '̧', 'ç'), // combining cedilla
        ('e', '̀', 'è'), // combining grave accent
        ('e', '́', 'é'), // combining acute accent
        ('e', '̂', 'ê'), // combining circumflex accent
        ('e', '̈', 'ë'), // combining diaeresis
        ('i', '̀', 'ì'), // combining grave accent
        ('i', '́', 'í'), // combining acute accent
        ('i', '̂', 'î'), // combining circumflex accent
        ('i', '̈', 'ï'), // combining diaeresis
        ('n', '̃', 'ñ'), // combining tilde
        ('o', '̀', 'ò'), // combining grave accent
        ('o', '́', 'ó'), // combining acute accent
        ('o', '̂', 'ô'), // combining circumflex accent
        ('o', '̃', 'õ'), // combining tilde
        ('o', '̈', 'ö'), // combining diaeresis
        ('u', '̀', 'ù'), // combining grave accent
        ('u', '́', 'ú'), // combining acute accent
        ('u', '̂', 'û'), // combining circumflex accent
        ('u', '̈', 'ü'), // combining diaeresis
        ('y', '́', 'ý'), // combining acute accent
        ('y', '̈', 'ÿ'), // combining diaeresis
        ('A', '̄', 'Ā'), // combining macron
        ('a', '̄', 'ā'), // combining macron
        ('A', '̆', 'Ă'), // combining breve
        ('a', '̆', 'ă'), // combining breve
        ('A', '̨', 'Ą'), // combining ogonek
        ('a', '̨', 'ą'), // combining ogonek
        ('C', '́', 'Ć'), // combining acute accent
        ('c', '́', 'ć'), // combining acute accent
        ('C', '̂', 'Ĉ'), // combining circumflex accent
        ('c', '̂', 'ĉ'), // combining circumflex accent
        ('C', '̇', 'Ċ'), // combining dot above
        ('c', '̇', 'ċ'), // combining dot above
        ('C', '̌', 'Č'), // combining caron
        ('c', '̌', 'č'), // combining caron
        ('D', '̌', 'Ď'), // combining caron
        ('d', '̌', 'ď'), // combining caron
        ('E', '̄', 'Ē'), // combining macron
        ('e', '̄', 'ē'), // combining macron
        ('E', '̆', 'Ĕ'), // combining breve
        ('e', '̆', 'ĕ'), // combining breve
        ('E', '̇', 'Ė'), // combining dot above
        ('e', '̇', 'ė'), // combining dot above
        ('E', '̨', 'Ę'), // combining ogonek
        ('e', '̨', 'ę'), // combining ogonek
        ('E', '̌', 'Ě'), // combining caron
        ('e', '̌', 'ě'), // combining caron
        ('G', '̂', 'Ĝ'), // combining circumflex accent
        ('g', '̂', 'ĝ'), // combining circumflex accent
        ('G', '̆', 'Ğ'), // combining breve
        ('g', '̆', 'ğ'), // combining breve
        ('G', '̇', 'Ġ'), // combining dot above
        ('g', '̇', 'ġ'), // combining dot above
        ('G', '̧', 'Ģ'), // combining cedilla
        ('g', '̧', 'ģ'), // combining cedilla
        ('H', '̂', 'Ĥ'), // combining circumflex accent
        ('h', '̂', 'ĥ'), // combining circumflex accent
        ('I', '̃', 'Ĩ'), // combining tilde
        ('i', '̃', 'ĩ'), // combining tilde
        ('I', '̄', 'Ī'), // combining macron
        ('i', '̄', 'ī'), // combining macron
        ('I', '̆', 'Ĭ'), // combining breve
        ('i', '̆', 'ĭ'), // combining breve
        ('I', '̨', 'Į'), // combining ogonek
        ('i', '̨', 'į'), // combining ogonek
        ('I', '̇', 'İ'), // combining dot above
        ('J', '̂', 'Ĵ'), // combining circumflex accent
        ('j', '̂', 'ĵ'), // combining circumflex accent
        ('K', '̧', 'Ķ'), // combining cedilla
        ('k', '̧', 'ķ'), // combining cedilla
        ('L', '́', 'Ĺ'), // combining acute accent
        ('l', '́', 'ĺ'), // combining acute accent
        ('L', '̧', 'Ļ'), // combining cedilla
        ('l', '̧', 'ļ'), // combining cedilla
        ('L', '̌', 'Ľ'), // combining Caron
        ('l', '̌', 'ľ'), // combining Caron
        ('N', '́', 'Ń'), // combining acute accent
        ('n', '́', 'ń'), // combining acute accent
        ('N', '̧', 'Ņ'), // combining cedilla
        ('n', '̧', 'ņ'), // combining cedilla
        ('N', '̌', 'Ň'), // combining caron
        ('n', '̌', 'ň'), // combining caron
        ('O', '̄', 'Ō'), // combining macron
        ('o', '̄', 'ō'), // combining macron
        ('O', '̆', 'Ŏ'), // combining breve
        ('o', '̆', 'ŏ'), // combining breve
        ('O', '̋', 'Ő'), // combining double acute accent
        ('o', '̋', 'ő'), // combining double acute accent
        ('R', '́', 'Ŕ'), // combining acute accent
        ('r', '́', 'ŕ'), // combining acute accent
        ('R', '̧', 'Ŗ'), // combining cedilla
        ('r', '̧', 'ŗ'), // combining cedilla
        ('R', '̌', 'Ř'), // combining Caron
        ('r', '̌', 'ř'), // combining Caron
        ('S', '́', 'Ś'), // combining acute accent
        ('s', '́', 'ś'), // combining acute accent
        ('S', '̂', 'Ŝ'), // combining circumflex accent
        ('s', '̂', 'ŝ'), // combining circumflex accent
        ('S', '̧', 'Ş'), // combining cedilla
        ('s', '̧', 'ş'), // combining cedilla
        ('S', '̌', 'Š'), // combining Caron
        ('s', '̌', 'š'), // combining Caron
        ('T', '̧', 'Ţ'), // combining cedilla
        ('t', '̧', 'ţ'), // combining cedilla
        ('T', '̌', 'Ť'), // combining caron
        ('t', '̌', 'ť'), // combining caron
        ('U', '̃', 'Ũ'), // combining tilde
        ('u', '̃', 'ũ'), // combining tilde
        ('U', '̄', 'Ū'), // combining macron
        ('u', '̄', 'ū'), // combining macron
        ('U', '̆', 'Ŭ'), // combining breve
        ('u', '̆', 'ŭ'), // combining breve
        ('U', '̊', 'Ů'), // combining ring above
        ('u', '̊', 'ů'), // combining ring above
        ('U', '̋', 'Ű'), // combining double acute accent
        ('u', '̋', 'ű'), // combining double acute accent
        ('U', '̨', 'Ų'), // combining ogonek
        ('u', '̨', 'ų'), // combining ogonek
        ('W', '̂', 'Ŵ'), // combining circumflex accent
        ('w', '̂', 'ŵ'), // combining circumflex accent
        ('Y', '̂', 'Ŷ'), // combining circumflex accent
        ('y', '̂', 'ŷ'), // combining circumflex accent
        ('Y', '̈', 'Ÿ'), // combining diaeresis
        ('Z', '́', 'Ź'), // combining acute accent
        ('z', '́', 'ź'), // combining acute accent
        ('Z', '̇', 'Ż'), // combining dot above
        ('z', '̇', 'ż'), // combining dot above
        ('Z', '̌', 'Ž'), // combining caron
        ('z', '̌', 'ž'), // combining caron
        ('O', '̛', 'Ơ'), // combining horn
        ('o', '̛', 'ơ'), // combining horn
        ('U', '̛', 'Ư'), // combining horn
        ('u', '̛', 'ư'), // combining horn
        ('A', '̌', 'Ǎ'), // combining Caron
        ('a', '̌', 'ǎ'), // combining Caron
        ('I', '̌', 'Ǐ'), // combining Caron
        ('i', '̌', 'ǐ'), // combining Caron
        ('O', '̌', 'Ǒ'), // combining Caron
        ('o', '̌', 'ǒ'), // combining Caron
        ('U', '̌', 'Ǔ'), // combining Caron
        ('u', '̌', 'ǔ'), // combining Caron
        ('Ü', '̄', 'Ǖ'), // combining macron
        ('ü', '̄', 'ǖ'), // combining macron
        ('Ü', '́', 'Ǘ'), // combining acute accent
        ('ü', '́', 'ǘ'), // combining acute accent
        ('Ü', '̌', 'Ǚ'), // combining Caron
        ('ü', '̌', 'ǚ'), // combining Caron
        ('Ü', '̀', 'Ǜ'), // combining grave accent
        ('ü', '̀', 'ǜ'), // combining grave accent
        ('Ä', '̄', 'Ǟ'), // combining macron
        ('ä', '̄', 'ǟ'), // combining macron
        ('Ȧ', '̄', 'Ǡ'), // combining macron
        ('ȧ', '̄', 'ǡ'), // combining macron
        ('Æ', '̄', 'Ǣ'), // combining macron
        ('æ', '̄', 'ǣ'), // combining macron
        ('G', '̌', 'Ǧ'), // combining Caron
        ('g', '̌', 'ǧ'), // combining Caron
        ('K', '̌', 'Ǩ'), // combining caron
        ('k', '̌', 'ǩ'), // combining caron
        ('O', '̨', 'Ǫ'), // combining ogonek
        ('o', '̨', 'ǫ'), // combining ogonek
        ('Ǫ', '̄', 'Ǭ'), // combining macron
        ('ǫ', '̄', 'ǭ'), // combining macron
        ('Ʒ', '̌', 'Ǯ'), // combining Caron
        ('ʒ', '̌', 'ǯ'), // combining Caron
        ('j', '̌', 'ǰ'), // combining Caron
        ('G', '́', 'Ǵ'), // combining acute accent
        ('g', '́', 'ǵ'), // combining acute accent
        ('N', '̀', 'Ǹ'), // combining grave accent
        ('n', '̀', 'ǹ'), // combining grave accent
        ('Å', '́', 'Ǻ'), // combining acute accent
        ('å', '́', 'ǻ'), // combining acute accent
        ('Æ', '́', 'Ǽ'), // combining acute accent
        ('æ', '́', 'ǽ'), // combining acute accent
        ('Ø', '́', 'Ǿ'), // combining acute accent
        ('ø', '́', 'ǿ'), // combining acute accent
        ('A', '̏', 'Ȁ'), // combining double grave accent
        ('a', '̏', 'ȁ'), // combining double grave accent
        ('A', '̑', 'Ȃ'), // combining inverted breve
        ('a', '̑', 'ȃ'), // combining inverted breve
        ('E', '̏', 'Ȅ'), // combining double grave accent
        ('e', '̏', 'ȅ'), // combining double grave accent
        ('E', '̑', 'Ȇ'), // combining inverted breve
        ('e', '̑', 'ȇ'), // combining inverted breve
        ('I', '̏', 'Ȉ'), // combining double grave accent
        ('i', '̏', 'ȉ'), // combining double grave accent
        ('I', '̑', 'Ȋ'), // combining inverted breve
        ('i', '̑', 'ȋ'), // combining inverted breve
        ('O', '̏', 'Ȍ'), // combining double grave accent
        ('o', '̏', 'ȍ'), // combining double grave accent
        ('O', '̑', 'Ȏ'), // combining inverted breve
        ('o', '̑', 'ȏ'), // combining inverted breve
        ('R', '̏', 'Ȑ'), // combining double grave accent
        ('r', '̏', 'ȑ'), // combining double grave accent
        ('R', '̑', 'Ȓ'), // combining inverted breve
        ('r', '̑', 'ȓ'), // combining inverted breve
        ('U', '̏', 'Ȕ'), // combining Double Grave Accent
        ('u', '̏', 'ȕ'), // combining Double Grave Accent
        ('U', '̑', 'Ȗ'), // combining inverted breve
        ('u', '̑', 'ȗ'), // combining inverted breve
        ('S', '̦', 'Ș'), // combining comma below
        ('s', '̦', 'ș'), // combining comma below
        ('T', '̦', 'Ț'), // combining comma below
        ('t', '̦', 'ț'), // combining comma below
        ('H', '̌', 'Ȟ'), // combining Caron
        ('h', '̌', 'ȟ'), // combining Caron
        ('A', '̇', 'Ȧ'), // combining dot above
        ('a', '̇', 'ȧ'), // combining dot above
        ('E', '̧', 'Ȩ'), // combining cedilla
        ('e', '̧', 'ȩ'), // combining cedilla
        ('Ö', '̄', 'Ȫ'), // combining macron
        ('ö', '̄', 'ȫ'), // combining macron
        ('Õ', '̄', 'Ȭ'), // combining macron
        ('õ', '̄', 'ȭ'), // combining macron
        ('O', '̇', 'Ȯ'), // combining dot above
        ('o', '̇', 'ȯ'), // combining dot above
        ('Ȯ', '̄', 'Ȱ'), // combining macron
        ('ȯ', '̄', 'ȱ'), // combining macron
        ('Y', '̄', 'Ȳ'), // combining macron
        ('y', '̄', 'ȳ'), // combining macron
        ('A', '̥', 'Ḁ'), // combining ring below
        ('a', '̥', 'ḁ'), // combining ring below
        ('B', '̇', 'Ḃ'), // combining dot above
        ('b', '̇', 'ḃ'), // combining dot above
        ('B', '̣', 'Ḅ'), // combining dot below
        ('b', '̣', 'ḅ'), // combining dot below
        ('B', '̱', 'Ḇ'), // combining macron below
        ('b', '̱', 'ḇ'), // combining macron below
        ('Ç', '́', 'Ḉ'), // combining acute accent
        ('ç', '́', 'ḉ'), // combining acute accent
        ('D', '̇', 'Ḋ'), // combining dot above
        ('d', '̇', 'ḋ'), // combining dot above
        ('D', '̣', 'Ḍ'), // combining dot below
        ('d', '̣', 'ḍ'), // combining dot below
        ('D', '̱', 'Ḏ'), // combining macron below
        ('d', '̱', 'ḏ'), // combining macron below
        ('D', '̧', 'Ḑ'), // combining cedilla
        ('d', '̧', 'ḑ'), // combining cedilla
        ('D', '̭', 'Ḓ'), // combining circumflex accent below
        ('d', '̭', 'ḓ'), // combining circumflex accent below
        ('Ē', '̀', 'Ḕ'), // combining grave accent
        ('ē', '̀', 'ḕ'), // combining grave accent
        ('Ē', '́', 'Ḗ'), // combining acute accent
        ('ē', '́', 'ḗ'), // combining acute accent
        ('E', '̭', 'Ḙ'), // combining circumflex accent below
        ('e', '̭', 'ḙ'), // combining circumflex accent below
        ('E', '̰', 'Ḛ'), // combining tilde below
        ('e', '̰', 'ḛ'), // combining tilde below
        ('Ȩ', '̆', 'Ḝ'), // combining breve
        ('ȩ', '̆', 'ḝ'), // combining breve
        ('F', '̇', 'Ḟ'), // combining dot above
        ('f', '̇', 'ḟ'), // combining dot above
        ('G', '̄', 'Ḡ'), // combining macron
        ('g', '̄', 'ḡ'), // combining macron
        ('H', '̇', 'Ḣ'), // combining dot above
        ('h', '̇', 'ḣ'), // combining dot above
        ('H', '̣', 'Ḥ'), // combining dot below
        ('h', '̣', 'ḥ'), // combining dot below
        ('H', '̈', 'Ḧ'), // combining diaeresis
        ('h', '̈', 'ḧ'), // combining diaeresis
        ('H', '̧', 'Ḩ'), // combining cedilla
        ('h', '̧', 'ḩ'), // combining cedilla
        ('H', '̮', 'Ḫ'), // combining breve below
        ('h', '̮', 'ḫ'), // combining breve below
        ('I', '̰', 'Ḭ'), // combining tilde below
        ('i', '̰', 'ḭ'), // combining tilde below
        ('Ï', '́', 'Ḯ'), // combining acute accent
        ('ï', '́', 'ḯ'), // combining acute accent
        ('K', '́', 'Ḱ'), // combining acute accent
        ('k', '́', 'ḱ'), // combining acute accent
        ('K', '̣', 'Ḳ'), // combining dot below
        ('k', '̣', 'ḳ'), // combining dot below
        ('K', '̱', 'Ḵ'), // combining macron below
        ('k', '̱', 'ḵ'), // combining macron below
        ('L', '̣', 'Ḷ'), // combining dot below
        ('l', '̣', 'ḷ'), // combining dot below
        ('Ḷ', '̄', 'Ḹ'), // combining macron
        ('ḷ', '̄', 'ḹ'), // combining macron
        ('L', '̱', 'Ḻ'), // combining macron below
        ('l', '̱', 'ḻ'), // combining macron below
        ('L', '̭', 'Ḽ'), // combining circumflex accent below
        ('l', '̭', 'ḽ'), // combining circumflex accent below
        ('M', '́', 'Ḿ'), // combining acute accent
        ('m', '́', 'ḿ'), // combining acute accent
        ('M', '̇', 'Ṁ'), // combining dot above
        ('m', '̇', 'ṁ'), // combining dot above
        ('M', '̣', 'Ṃ'), // combining dot below
        ('m', '̣', 'ṃ'), // combining dot below
        ('N', '̇', 'Ṅ'), // combining dot above
        ('n', '̇', 'ṅ'), // combining dot above
        ('N', '̣', 'Ṇ'), // combining dot below
        ('n', '̣', 'ṇ'), // combining dot below
        ('N', '̱', 'Ṉ'), // combining macron below
        ('n', '̱', 'ṉ'), // combining macron below
        ('N', '̭', 'Ṋ'), // combining circumflex accent below
        ('n', '̭', 'ṋ'), // combining circumflex accent below
        ('Õ', '́', 'Ṍ'), // combining acute accent
        ('õ', '́', 'ṍ'), // combining acute accent
        ('Õ', '̈', 'Ṏ'), // combining diaeresis
        ('õ', '̈', 'ṏ'), // combining diaeresis
        ('Ō', '̀', 'Ṑ'), // combining grave accent
        ('ō', '̀', 'ṑ'), // combining grave accent
        ('Ō', '́', 'Ṓ'), // combining acute accent
        ('ō', '́', 'ṓ'), // combining acute accent
        ('P', '́', 'Ṕ'), // combining acute accent
        ('p', '́', 'ṕ'), // combining acute accent
        ('P', '̇', 'Ṗ'), // combining dot above
        ('p', '̇', 'ṗ'), // combining dot above
        ('R', '̇', 'Ṙ'), // combining dot above
        ('r', '̇', 'ṙ'), // combining dot above
        ('R', '̣', 'Ṛ'), // combining dot below
        ('r', '̣', 'ṛ'), // combining dot below
        ('Ṛ', '̄', 'Ṝ'), // combining macron
        ('ṛ', '̄', 'ṝ'), // combining macron
        ('R', '̱', 'Ṟ'), // combining macron below
        ('r', '̱', 'ṟ'), // combining macron below
        ('S', '̇', 'Ṡ'), // combining dot above
        ('s', '̇', 'ṡ'), // combining dot above
        ('S', '̣', 'Ṣ'), // combining dot below
        ('s', '̣', 'ṣ'), // combining dot below
        ('Ś', '̇', 'Ṥ'), // combining dot above
        ('ś', '̇', 'ṥ'), // combining dot above
        ('Š', '̇', 'Ṧ'), // combining dot above
        ('š', '̇', 'ṧ'), // combining dot above
        ('Ṣ', '̇', 'Ṩ'), // combining dot above
        ('ṣ', '̇', 'ṩ'), // combining dot above
        ('T', '̇', 'Ṫ'), // combining dot above
        ('t', '̇', 'ṫ'), // combining dot above
        ('T', '̣', 'Ṭ'), // combining dot below
        ('t', '̣', 'ṭ'), // combining dot below
        ('T', '̱', 'Ṯ'), // combining macron below
        ('t', '̱', 'ṯ'), // combining macron below
        ('T', '̭', 'Ṱ'), // combining circumflex accent below
        ('t', '̭', 'ṱ'), // combining circumflex accent below
        ('U', '̤', 'Ṳ'), // combining diaeresis below
        ('u', '̤', 'ṳ'), // combining diaeresis below
        ('U', '̰', 'Ṵ'), // combining tilde below
        ('u', '̰', 'ṵ'), // combining tilde below
        ('U', '̭', 'Ṷ'), // combining circumflex accent below
        ('u', '̭', 'ṷ'), // combining circumflex accent below
        ('Ũ', '́', 'Ṹ'), // combining acute accent
        ('ũ', '́', 'ṹ'), // combining acute accent
        ('Ū', '̈', 'Ṻ'), // combining diaeresis
        ('ū', '̈', 'ṻ'), // combining diaeresis
        ('V', '̃', 'Ṽ'), // combining tilde
        ('v', '̃', 'ṽ'), // combining tilde
        ('V', '̣', 'Ṿ'), // combining dot below
        ('v', '̣', 'ṿ'), // combining dot below
        ('W', '̀', 'Ẁ'), // combining grave accent
        ('w', '̀', 'ẁ'), // combining grave accent
        ('W', '́', 'Ẃ'), // combining acute accent
        ('w', '́', 'ẃ'), // combining acute accent
        ('W', '̈', 'Ẅ'), // combining diaeresis
        ('w', '̈', 'ẅ'), // combining diaeresis
        ('W', '̇', 'Ẇ'), // combining dot above
        ('w', '̇', 'ẇ'), // combining dot above
        ('W', '̣', 'Ẉ'), // combining dot below
        ('w', '̣', 'ẉ'), // combining dot below
        ('X', '̇', 'Ẋ'), // combining dot above
        ('x', '̇', 'ẋ'), // combining dot above
        ('X', '̈', 'Ẍ'), // combining diaeresis
        ('x', '̈', 'ẍ'), // combining diaeresis
        ('Y', '̇', 'Ẏ'), // combining dot above
        ('y', '̇', 'ẏ'), // combining dot above
        ('Z', '̂', 'Ẑ'), // combining circumflex accent
        ('z', '̂', 'ẑ'), // combining circumflex accent
        ('Z', '̣', 'Ẓ'), // combining dot below
        ('z', '̣', 'ẓ'), // combining dot below
        ('Z', '̱', 'Ẕ'), // combining macron below
        ('z', '̱', 'ẕ'), // combining macron below
        ('h', '̱', 'ẖ'), // combining macron below
        ('t', '̈', 'ẗ'), // combining diaeresis
        ('w', '̊', 'ẘ'), // combining ring above
        ('y', '̊', 'ẙ'), // combining ring above
        ('ſ', '̇', 'ẛ'), // combining dot above
        ('A', '̣', 'Ạ'), // combining dot below
        ('a', '̣', 'ạ'), // combining dot below
        ('A', '̉', 'Ả'), // combining hook above
        ('a', '̉', 'ả'), // combining hook above
        ('Â', '́', 'Ấ'), // combining Acute accent
        ('â', '́', 'ấ'), // combining Acute accent
        ('Â', '̀', 'Ầ'), // combining Grave accent
        ('â', '̀', 'ầ'), // combining Grave accent
        ('Â', '̉', 'Ẩ'), // combining hook above
        ('â', '̉', 'ẩ'), // combining hook above
        ('Â', '̃', 'Ẫ'), // combining tilde
        ('â', '̃', 'ẫ'), // combining tilde
        ('Ạ', '̂', 'Ậ'), // combining circumflex accent
        ('ạ', '̂', 'ậ'), // combining circumflex accent
        ('Ă', '́', 'Ắ'), // combining acute accent
        ('ă', '́', 'ắ'), // combining acute accent
        ('Ă', '̀', 'Ằ'), // combining grave accent
        ('ă', '̀', 'ằ'), // combining grave accent
        ('Ă', '̉', 'Ẳ'), // combining hook above
        ('ă', '̉', 'ẳ'), // combining hook above
        ('Ă', '̃', 'Ẵ'), // combining tilde
        ('ă', '̃', 'ẵ'), // combining tilde
        ('Ạ', '̆', 'Ặ'), // combining breve
        ('ạ', '̆', 'ặ'), // combining breve
        ('E', '̣', 'Ẹ'), // combining dot below
        ('e', '̣', 'ẹ'), // combining dot below
        ('E', '̉', 'Ẻ'), // combining hook above
        ('e', '̉', 'ẻ'), // combining hook above
        ('E', '̃', 'Ẽ'), // combining tilde
        ('e', '̃', 'ẽ'), // combining tilde
        ('Ê', '́', 'Ế'), // combining Acute accent
        ('ê', '́', 'ế'), // combining Acute accent
        ('Ê', '̀', 'Ề'), // combining Grave accent
        ('ê', '̀', 'ề'), // combining Grave accent
        ('Ê', '̉', 'Ể'), // combining hook above
        ('ê', '̉', 'ể'), // combining hook above
        ('Ê', '̃', 'Ễ'), // combining tilde
        ('ê', '̃', 'ễ'), // combining tilde
        ('Ẹ', '̂', 'Ệ'), // combining circumflex accent
        ('ẹ', '̂', 'ệ'), // combining circumflex accent
        ('I', '̉', 'Ỉ'), // combining hook above
        ('i', '̉', 'ỉ'), // combining hook above
        ('I', '̣', 'Ị'), // combining dot below
        ('i', '̣', 'ị'), // combining dot below
        ('O', '̣', 'Ọ'), // combining dot below
        ('o', '̣', 'ọ'), // combining dot below
        ('O', '̉', 'Ỏ'), // combining hook above
        ('o', '̉', 'ỏ'), // combining hook above
        ('Ô', '́', 'Ố'), // combining Acute accent
        ('ô', '́', 'ố'), // combining Acute accent
        ('Ô', '̀', 'Ồ'), // combining Grave accent
        ('ô', '̀', 'ồ'), // combining Grave accent
        ('Ô', '̉', 'Ổ'), // combining hook above
        ('ô', '̉', 'ổ'), // combining hook above
        ('Ô', '̃', 'Ỗ'), // combining tilde
        ('ô', '̃', 'ỗ'), // combining tilde
        ('Ọ', '̂', 'Ộ'), // combining circumflex accent
        ('ọ', '̂', 'ộ'), // combining circumflex accent
        ('Ơ', '́', 'Ớ'), // combining acute accent
        ('ơ', '́', 'ớ'), // combining acute accent
        ('Ơ', '̀', 'Ờ'), // combining grave accent
        ('ơ', '̀', 'ờ'), // combining grave accent
        ('Ơ', '̉', 'Ở'), // combining hook above
        ('ơ', '̉', 'ở'), // combining hook above
        ('Ơ', '̃', 'Ỡ'), // combining tilde
        ('ơ', '̃', 'ỡ'), // combining tilde
        ('Ơ', '̣', 'Ợ'), // combining dot below
        ('ơ', '̣', 'ợ'), // combining dot below
        ('U', '̣', 'Ụ'), // combining dot below
        ('u', '̣', 'ụ'), // combining dot below
        ('U', '̉', 'Ủ'), // combining hook above
        ('u', '̉', 'ủ'), // combining hook above
        ('Ư', '́', 'Ứ'), // combining acute accent
        ('ư', '́', 'ứ'), // combining acute accent
        ('Ư', '̀', 'Ừ'), // combining grave accent
        ('ư', '̀', 'ừ'), // combining grave accent
        ('Ư', '̉', 'Ử'), // combining hook above
        ('ư', '̉', 'ử'), // combining hook above
        ('Ư', '̃', 'Ữ'), // combining tilde
        ('ư', '̃', 'ữ'), // combining tilde
        ('Ư', '̣', 'Ự'), // combining dot below
        ('ư', '̣', 'ự'), // combining dot below
        ('Y', '̀', 'Ỳ'), // combining grave accent
        ('y', '̀', 'ỳ'), // combining grave accent
        ('Y', '̣', 'Ỵ'), // combining dot below
        ('y', '̣', 'ỵ'), // combining dot below
        ('Y', '̉', 'Ỷ'), // combining hook above
        ('y', '̉', 'ỷ'), // combining hook above
        ('Y', '̃', 'Ỹ'), // combining tilde
        ('y', '̃', 'ỹ'), // combining tilde
    ];
}
