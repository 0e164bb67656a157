namespace Galvotec.Masaustu;

/// <summary>
/// Sunucu seçim penceresindeki üç seçenek; ayar dosyasına adıyla yazılır.
/// </summary>
public enum SunucuTuru { Merkez, Yerel, Ag }
