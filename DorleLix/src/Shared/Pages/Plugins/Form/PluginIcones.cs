/*
 * Holds a fixed gallery of decorative Unicode icons, each with a Portuguese name, search keywords
 * and a category, and a search over that gallery. Buscar runs the query through Normalizar and
 * splits it into words. It keeps the catalog entries that pass the category filter and whose
 * normalized name and keywords contain every query word. Query and entries go through the same
 * Normalizar, so case and accents drop out on both sides before comparing. Everything is static
 * and read-only, so calls share no changing state and results keep catalog order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DorleLix.Modules.Shared.Pages.Plugins.Form;

/// <summary>Ícone da galeria do parâmetro texto: o próprio caractere Unicode, com nome em
/// português, palavras-chave de busca e categoria.</summary>
/// <param name="Texto">O caractere Unicode usado como texto.</param>
/// <param name="Nome">Nome apresentado na galeria.</param>
/// <param name="Palavras">Palavras-chave pesquisáveis.</param>
/// <param name="Categoria">Categoria da galeria.</param>
public sealed record PluginIcone(string Texto, string Nome, string Palavras, string Categoria);

/// <summary>Catálogo fixo da galeria de ícones decorativos e a busca sobre ele.</summary>
public static class PluginIcones
{
  public const string Todos = "Todos";

  /// <summary>Busca pelo nome e pelas palavras-chave, ignorando caixa e acento, com todas as
  /// palavras precisando aparecer (busca vazia vale tudo). A categoria também filtra quando
  /// escolhida além de "Todos".</summary>
  public static IReadOnlyList<PluginIcone> Buscar(string? busca, string? categoria = null)
  {
    // For a null or whitespace-only query, Normalizar returns an empty string, Split yields zero
    // words and every entry passes. Only the space character separates words, and
    // RemoveEmptyEntries drops runs of spaces. Example: "  Coração  Amor" becomes "coracao  amor"
    // and then ["coracao", "amor"].
    string[] palavras = Normalizar(busca).Split(' ', StringSplitOptions.RemoveEmptyEntries);
    bool todas = string.IsNullOrEmpty(categoria) || categoria == Todos;
    // Both filters are evaluated per entry and ToList builds a new list each call, in the same
    // order as Catalogo.
    return Catalogo
      .Where(i => todas || i.Categoria == categoria)
      .Where(i =>
      {
        // With no query words, each entry is accepted without normalizing its name and keywords.
        if (palavras.Length == 0)
          return true;
        // Name and keywords are joined and normalized again for each entry on every search. Query
        // words never contain a space, so a word cannot match across the joining space.
        string alvo = Normalizar(i.Nome + " " + i.Palavras);
        // Every query word must appear as a substring, in any order. For example, "cao" matches
        // "Coração" through its name and "Cachorro" through the keyword "cao", and "estrela" also
        // matches "Brilho" through its keywords. Both sides are already normalized, so the plain
        // ordinal Contains is enough.
        return palavras.All(alvo.Contains);
      })
      .ToList();
  }

  /// <summary>Categorias da aba de ícones na ordem da galeria, com "Todos" na frente.</summary>
  public static IReadOnlyList<string> Categorias { get; } =
    [Todos, "Símbolos", "Natureza", "Animais", "Rostos", "Objetos", "Comida"];

  public static IReadOnlyList<PluginIcone> Catalogo { get; } =
  [
    // Símbolos
    new("♥", "Coração", "amor paixao love heart", "Símbolos"),
    new("❤", "Coração cheio", "amor paixao love heart", "Símbolos"),
    new("♡", "Coração vazado", "amor contorno heart", "Símbolos"),
    new("★", "Estrela", "star favorito", "Símbolos"),
    new("☆", "Estrela vazada", "star contorno", "Símbolos"),
    new("✪", "Estrela no círculo", "star circulo", "Símbolos"),
    new("✦", "Brilho", "sparkle estrela quatro pontas", "Símbolos"),
    new("✧", "Brilho vazado", "sparkle estrela", "Símbolos"),
    new("✶", "Estrela de seis pontas", "star", "Símbolos"),
    new("❀", "Flor de papel", "flor flower", "Símbolos"),
    new("✿", "Florzinha", "flor flower", "Símbolos"),
    new("❁", "Flor de oito pétalas", "flor flower", "Símbolos"),
    new("♠", "Espadas", "naipe carta spade", "Símbolos"),
    new("♣", "Paus", "naipe carta club", "Símbolos"),
    new("♦", "Ouros", "naipe carta diamante", "Símbolos"),
    new("♪", "Nota musical", "musica note", "Símbolos"),
    new("♫", "Notas musicais", "musica notes", "Símbolos"),
    new("☮", "Paz", "peace", "Símbolos"),
    new("☯", "Yin yang", "yinyang", "Símbolos"),
    new("✡", "Estrela de Davi", "star david", "Símbolos"),
    new("✝", "Cruz", "cruz cross religiao", "Símbolos"),
    new("☥", "Ankh", "egito cruz", "Símbolos"),
    new("♻", "Reciclagem", "reciclar recycle", "Símbolos"),
    new("✓", "Certo", "check ok visto", "Símbolos"),
    new("✔", "Certo grosso", "check ok visto", "Símbolos"),
    new("✘", "Errado", "x erro", "Símbolos"),
    new("∞", "Infinito", "infinity", "Símbolos"),
    new("⚒", "Martelo e picareta", "ferramenta", "Símbolos"),
    new("⚙", "Engrenagem", "gear config", "Símbolos"),
    new("⚖", "Balança", "justica advogado", "Símbolos"),
    new("⚛", "Átomo", "atom ciencia", "Símbolos"),
    new("⚠", "Atenção", "aviso warning", "Símbolos"),
    new("☢", "Radioativo", "radiacao", "Símbolos"),
    new("☣", "Risco biológico", "biohazard", "Símbolos"),
    // Natureza
    new("☀", "Sol", "sun sol dia", "Natureza"),
    new("☼", "Sol vazado", "sun sol", "Natureza"),
    new("☾", "Lua crescente", "lua moon noite", "Natureza"),
    new("☽", "Lua", "lua moon", "Natureza"),
    new("☁", "Nuvem", "cloud", "Natureza"),
    new("☂", "Guarda-chuva", "umbrella chuva", "Natureza"),
    new("☔", "Guarda-chuva com chuva", "umbrella chuva", "Natureza"),
    new("☃", "Boneco de neve", "snowman inverno", "Natureza"),
    new("❄", "Floco de neve", "snow neve inverno", "Natureza"),
    new("⚡", "Raio", "lightning energia", "Natureza"),
    new("☘", "Trevo", "trevo clover sorte irlanda", "Natureza"),
    new("☙", "Folha", "folha leaf", "Natureza"),
    new("⚘", "Flor", "flor flower", "Natureza"),
    new("⛰", "Montanha", "montanha mountain", "Natureza"),
    new("🌿", "Erva", "planta herb", "Natureza"),
    new("🍀", "Trevo de quatro folhas", "sorte clover", "Natureza"),
    new("🌷", "Tulipa", "flor tulip", "Natureza"),
    new("🌹", "Rosa", "flor rose", "Natureza"),
    new("🌻", "Girassol", "flor sunflower", "Natureza"),
    new("🌲", "Pinheiro", "arvore tree", "Natureza"),
    new("🌴", "Palmeira", "arvore praia palm", "Natureza"),
    new("🌵", "Cacto", "cactus", "Natureza"),
    new("🌈", "Arco-íris", "rainbow", "Natureza"),
    new("🌊", "Onda", "wave mar", "Natureza"),
    new("🔥", "Fogo", "fire chama", "Natureza"),
    new("💧", "Gota", "agua drop", "Natureza"),
    new("🌙", "Lua crescente (emoji)", "lua moon", "Natureza"),
    new("🌟", "Estrela brilhante", "star brilho", "Natureza"),
    new("🌍", "Terra", "mundo planeta earth globo", "Natureza"),
    // Animais
    new("🐾", "Patinhas", "pata paw cachorro gato pet", "Animais"),
    new("🐱", "Gato", "cat gatinho", "Animais"),
    new("🐶", "Cachorro", "dog cao", "Animais"),
    new("🐭", "Rato", "mouse", "Animais"),
    new("🐰", "Coelho", "rabbit", "Animais"),
    new("🦊", "Raposa", "fox", "Animais"),
    new("🐻", "Urso", "bear", "Animais"),
    new("🐼", "Panda", "panda", "Animais"),
    new("🐨", "Coala", "koala", "Animais"),
    new("🐯", "Tigre", "tiger", "Animais"),
    new("🦁", "Leão", "lion", "Animais"),
    new("🐮", "Vaca", "cow", "Animais"),
    new("🐷", "Porco", "pig", "Animais"),
    new("🐸", "Sapo", "frog", "Animais"),
    new("🐵", "Macaco", "monkey", "Animais"),
    new("🐔", "Galinha", "chicken", "Animais"),
    new("🐧", "Pinguim", "penguin", "Animais"),
    new("🐦", "Pássaro", "bird passaro", "Animais"),
    new("🦉", "Coruja", "owl", "Animais"),
    new("🦄", "Unicórnio", "unicorn", "Animais"),
    new("🐝", "Abelha", "bee", "Animais"),
    new("🦋", "Borboleta", "butterfly", "Animais"),
    new("🐢", "Tartaruga", "turtle", "Animais"),
    new("🐍", "Cobra", "snake", "Animais"),
    new("🐳", "Baleia", "whale", "Animais"),
    new("🐬", "Golfinho", "dolphin", "Animais"),
    new("🐟", "Peixe", "fish", "Animais"),
    new("🐙", "Polvo", "octopus", "Animais"),
    new("🐎", "Cavalo", "horse", "Animais"),
    new("🐘", "Elefante", "elephant", "Animais"),
    new("🕷", "Aranha", "spider", "Animais"),
    // Rostos
    new("☺", "Rosto sorrindo", "feliz smile", "Rostos"),
    new("☹", "Rosto triste", "sad", "Rostos"),
    new("☠", "Caveira", "skull", "Rostos"),
    new("😀", "Sorriso", "feliz grin", "Rostos"),
    new("🙂", "Sorrisinho", "feliz smile", "Rostos"),
    new("😊", "Sorriso corado", "feliz blush", "Rostos"),
    new("😍", "Apaixonado", "amor love", "Rostos"),
    new("😎", "Óculos escuros", "cool", "Rostos"),
    new("😉", "Piscadinha", "wink", "Rostos"),
    new("😂", "Chorando de rir", "lol", "Rostos"),
    new("😘", "Beijinho", "beijo kiss", "Rostos"),
    new("😜", "Língua de fora", "tongue", "Rostos"),
    new("😴", "Dormindo", "sono sleep", "Rostos"),
    new("👻", "Fantasma", "ghost", "Rostos"),
    new("👽", "Alienígena", "alien", "Rostos"),
    new("🤖", "Robô", "robot", "Rostos"),
    new("💀", "Caveira (emoji)", "skull", "Rostos"),
    // Objetos
    new("✂", "Tesoura", "scissors cortar", "Objetos"),
    new("☎", "Telefone", "phone", "Objetos"),
    new("✉", "Envelope", "carta mail", "Objetos"),
    new("✏", "Lápis", "pencil", "Objetos"),
    new("✈", "Avião", "plane aviao viagem", "Objetos"),
    new("⚓", "Âncora", "anchor", "Objetos"),
    new("♛", "Rainha", "xadrez queen", "Objetos"),
    new("♚", "Rei", "xadrez king", "Objetos"),
    new("♞", "Cavalo de xadrez", "xadrez knight", "Objetos"),
    new("☕", "Café", "cafe coffee", "Objetos"),
    new("⌚", "Relógio", "watch", "Objetos"),
    new("⌛", "Ampulheta", "hourglass", "Objetos"),
    new("⚽", "Bola de futebol", "soccer futebol", "Objetos"),
    new("⛵", "Barco a vela", "boat", "Objetos"),
    new("⛳", "Bandeira no buraco", "golf", "Objetos"),
    new("👑", "Coroa", "crown rei", "Objetos"),
    new("💎", "Diamante", "diamond joia gem", "Objetos"),
    new("🎁", "Presente", "gift", "Objetos"),
    new("🎸", "Guitarra", "guitar musica", "Objetos"),
    new("🎵", "Nota musical (emoji)", "musica", "Objetos"),
    new("🎧", "Fone de ouvido", "headphone", "Objetos"),
    new("🚗", "Carro", "car", "Objetos"),
    new("🚀", "Foguete", "rocket", "Objetos"),
    new("🏠", "Casa", "house home", "Objetos"),
    new("📖", "Livro aberto", "book", "Objetos"),
    new("📷", "Câmera", "camera foto", "Objetos"),
    new("🔑", "Chave", "key", "Objetos"),
    new("🔒", "Cadeado", "lock", "Objetos"),
    new("🎯", "Alvo", "target", "Objetos"),
    new("🏆", "Troféu", "trophy", "Objetos"),
    new("💡", "Lâmpada", "idea luz", "Objetos"),
    new("🎈", "Balão", "balloon festa", "Objetos"),
    new("🎉", "Confete", "party festa", "Objetos"),
    new("🚲", "Bicicleta", "bike", "Objetos"),
    // Comida
    new("🍕", "Pizza", "pizza", "Comida"),
    new("🍔", "Hambúrguer", "burger", "Comida"),
    new("🍟", "Batata frita", "fries", "Comida"),
    new("🍦", "Sorvete", "icecream", "Comida"),
    new("🍰", "Bolo", "cake", "Comida"),
    new("🎂", "Bolo de aniversário", "birthday", "Comida"),
    new("🍩", "Rosquinha", "donut", "Comida"),
    new("🍪", "Biscoito", "cookie", "Comida"),
    new("🍎", "Maçã", "apple", "Comida"),
    new("🍓", "Morango", "strawberry", "Comida"),
    new("🍉", "Melancia", "watermelon", "Comida"),
    new("🍌", "Banana", "banana", "Comida"),
    new("🍒", "Cerejas", "cherry", "Comida"),
    new("🍺", "Cerveja", "beer", "Comida"),
    new("🍷", "Vinho", "wine", "Comida"),
  ];

  /// <summary>Minúsculas e sem acento, para a busca achar "coracao" num nome com "ã".</summary>
  public static string Normalizar(string? texto)
  {
    // Null, empty or whitespace-only input gives an empty string, which Buscar treats as a query
    // with no words.
    if (string.IsNullOrWhiteSpace(texto))
      return string.Empty;
    // The order matters: trim first, then invariant-culture lowercase so the current culture's
    // casing rules don't change letters, then FormD so each accented letter splits into a base
    // letter plus a combining mark. Example: "Ã" becomes "ã", then "a" plus a combining tilde.
    string forma = texto.Trim().ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
    // The decomposed length is an upper bound for the result, since the loop only removes
    // characters.
    var sb = new System.Text.StringBuilder(forma.Length);
    // Only NonSpacingMark characters are dropped, such as the cedilla in "ç" or the tilde in "ã".
    // Letters, spaces and surrogate halves of emoji stay, so "coração" comes out as "coracao".
    foreach (char c in forma)
      if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
        sb.Append(c);
    // Recomposes what remains to FormC. Inner spaces are kept as they are, which is why Buscar
    // still splits with RemoveEmptyEntries.
    return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
  }
}
