using System;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Galvo.Pages.Connection;

/// <summary>
/// Marca do gabarito no relatório de pontos: célula, posição e problema acusado na detecção.
/// Pode ser reposicionada à mão ou excluída do cálculo, e volta ao estado detectado com <see cref="Reset"/>.
/// </summary>
public sealed class ScanMarkItem : ReactiveObject
{
    private readonly double _detectedX;
    private readonly double _detectedY;
    private readonly bool _detected;
    private readonly int _detectedRow;
    private readonly int _detectedCol;

    /// <summary>
    /// The detected cell, position and found flag are kept so Reset can restore them. Radius never
    /// changes, so it needs no copy.
    /// </summary>
    public ScanMarkItem(int row, int col, double x, double y, bool found, double radius)
    {
        Row = _detectedRow = row;
        Col = _detectedCol = col;
        X = _detectedX = x;
        Y = _detectedY = y;
        IsFound = _detected = found;
        Radius = radius;
    }

    /// <summary>Linha da célula do gabarito atribuída ao ponto.</summary>
    [Reactive] public int Row { get; private set; }

    /// <summary>Coluna da célula do gabarito atribuída ao ponto.</summary>
    [Reactive] public int Col { get; private set; }

    /// <summary>Há um problema registrado no ponto.</summary>
    [Reactive] public bool IsProblem { get; private set; }

    /// <summary>Texto do problema registrado no ponto, <c>null</c> quando não há.</summary>
    [Reactive] public string? ProblemText { get; private set; }

    /// <summary>Linha/coluna na forma <c>L,C</c>, 1-based, para a legenda sobre o gabarito.</summary>
    public string ShortLabel => $"{Row + 1},{Col + 1}";

    /// <summary>Raio da marca, em mm.</summary>
    public double Radius { get; }

    /// <summary>Diâmetro da marca, em mm.</summary>
    public double Diameter => 2.0 * Radius;

    /// <summary>Espessura do traço da marca: um sexto do raio, no mínimo 1.</summary>
    public double StrokeThickness => Math.Max(1.0, Radius / 6.0);

    /// <summary>Posição X do ponto.</summary>
    [Reactive] public double X { get; private set; }

    /// <summary>Posição Y do ponto.</summary>
    [Reactive] public double Y { get; private set; }

    /// <summary>Ponto encontrado na detecção.</summary>
    [Reactive] public bool IsFound { get; private set; }

    /// <summary>Ponto foi reposicionado manualmente.</summary>
    [Reactive] public bool IsAdjusted { get; private set; }

    /// <summary>Ponto está excluído do cálculo.</summary>
    [Reactive] public bool IsExcluded { get; private set; }

    /// <summary>Ponto está selecionado no relatório.</summary>
    [Reactive] public bool IsSelected { get; set; }

    /// <summary>Deslocamento vertical da legenda em relação à marca.</summary>
    public double LabelTop => -Radius * 0.35;

    /// <summary>Borda esquerda da marca.</summary>
    public double Left => X - Radius;

    /// <summary>Borda superior da marca.</summary>
    public double Top => Y - Radius;

    /// <summary>Ponto entra no cálculo: não excluído e encontrado ou reposicionado.</summary>
    public bool IsUsable => !IsExcluded && (IsFound || IsAdjusted);

    /// <summary>Ponto falta: não excluído, não encontrado e não reposicionado.</summary>
    public bool IsMissing => !IsExcluded && !IsFound && !IsAdjusted;

    /// <summary>Ponto foi reposicionado ou excluído.</summary>
    public bool IsModified => IsAdjusted || IsExcluded;

    /// <summary>Linha/coluna, 1-based, por extenso.</summary>
    public string Label => $"linha {Row + 1}, coluna {Col + 1}";

    /// <summary>Atribui o ponto a outra célula do gabarito.</summary>
    public void AssignCell(int row, int col)
    {
        // An unchanged cell returns early, so Reset raises no label notifications when the cell
        // was never reassigned.
        if (row == Row && col == Col)
        {
            return;
        }
        Row = row;
        Col = col;
        // Label and ShortLabel are computed from Row and Col, which notify on their own, so these
        // two must be raised by hand.
        this.RaisePropertyChanged(nameof(Label));
        this.RaisePropertyChanged(nameof(ShortLabel));
    }

    /// <summary>Coloca o ponto na posição dada, sem marcá-lo como reposicionado.</summary>
    public void PlaceAt(double x, double y)
    {
        X = x;
        Y = y;
        // IsAdjusted and IsExcluded stay as they were.
        RaiseDerived();
    }

    /// <summary>Registra um problema no ponto; <c>null</c> limpa.</summary>
    public void SetProblem(string? text)
    {
        // Only null clears the problem; an empty string still sets IsProblem.
        IsProblem = text is not null;
        ProblemText = text;
    }

    /// <summary>Reposiciona o ponto manualmente e o devolve ao cálculo.</summary>
    public void MoveTo(double x, double y)
    {
        X = x;
        Y = y;
        IsAdjusted = true;
        IsExcluded = false;
        RaiseDerived();
    }

    /// <summary>Devolve o ponto ao cálculo; um ponto não encontrado passa a contar como reposicionado.</summary>
    public void Include()
    {
        IsExcluded = false;
        // Without this, a never-found point would stay unusable after inclusion. Marking it
        // adjusted makes IsUsable true at its current X and Y.
        if (!IsFound)
        {
            IsAdjusted = true;
        }
        RaiseDerived();
    }

    /// <summary>Tira o ponto do cálculo.</summary>
    public void Exclude()
    {
        IsExcluded = true;
        RaiseDerived();
    }

    /// <summary>Volta o ponto ao estado detectado, descartando toda alteração.</summary>
    public void Reset()
    {
        AssignCell(_detectedRow, _detectedCol);
        SetProblem(null);
        X = _detectedX;
        Y = _detectedY;
        IsFound = _detected;
        IsAdjusted = false;
        IsExcluded = false;
        RaiseDerived();
    }

    /// <summary>
    /// Raise every computed property that depends on X, Y, IsFound, IsAdjusted or IsExcluded; a new
    /// one must be added here. Diameter, StrokeThickness and LabelTop depend only on Radius and
    /// need none.
    /// </summary>
    private void RaiseDerived()
    {
        this.RaisePropertyChanged(nameof(Left));
        this.RaisePropertyChanged(nameof(Top));
        this.RaisePropertyChanged(nameof(IsUsable));
        this.RaisePropertyChanged(nameof(IsMissing));
        this.RaisePropertyChanged(nameof(IsModified));
    }
}
