using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace RenviNex.Models
{
    /// <summary>
    /// Offsets share Width's unit (points) and are distances from the anchored corner's edges.
    /// </summary>
    public class SignatureRectangle : INotifyPropertyChanged
    {
        private AnchorCorner _anchor;
        private double _offsetX;
        private double _offsetY;
        private double _width;
        private double _height;
        private int _pageNumber;
        private bool _isVisible = true; // Pronto para uso

        public AnchorCorner Anchor
        {
            get => _anchor;
            set { _anchor = value; OnPropertyChanged(); }
        }

        public double OffsetX
        {
            get => _offsetX;
            set { _offsetX = value; OnPropertyChanged(); }
        }

        public double OffsetY
        {
            get => _offsetY;
            set { _offsetY = value; OnPropertyChanged(); }
        }

        // Largura internamente em pontos (72 DPI).
        public double Width
        {
            get => _width;
            // WidthMm is derived from Width, so bindings to it are notified here too.
            set { _width = value; OnPropertyChanged(); OnPropertyChanged(nameof(WidthMm)); }
        }

        // Altura internamente em pontos (72 DPI).
        public double Height
        {
            get => _height;
            set { _height = value; OnPropertyChanged(); OnPropertyChanged(nameof(HeightMm)); }
        }

        public int PageNumber
        {
            get => _pageNumber;
            set { _pageNumber = value; OnPropertyChanged(); }
        }

        public bool IsVisible
        {
            get => _isVisible;
            set { _isVisible = value; OnPropertyChanged(); }
        }

        // Largura em milímetros — use esta propriedade para exibir dimensões ao usuário.
        // Derivada de Width (pontos) via: pts × 25.4 / 72 = mm.
        [JsonIgnore]
        public double WidthMm => Width * 25.4 / 72.0;

        // Altura em milímetros — use esta propriedade para exibir dimensões ao usuário.
        // Derivada de Height (pontos) via: pts × 25.4 / 72 = mm.
        [JsonIgnore]
        public double HeightMm => Height * 25.4 / 72.0;

        /// <summary>
        /// Calcula as coordenadas precisas em pontos (Y de baixo para cima) com base no tamanho da página PDF real.
        /// </summary>
        public (double X, double Y) ToAbsolute(double pageWidthPts, double pageHeightPts)
        {
            // Right anchors measure OffsetX from the right edge to the box's right side, so X =
            // page width − offset − width. For example, 595 − 20 − 150 = 425.
            double absX = Anchor switch
            {
                AnchorCorner.BottomRight or AnchorCorner.TopRight => pageWidthPts - OffsetX - Width,
                _ => OffsetX
            };

            // PDF Y grows upward, so bottom anchors use OffsetY directly. Top anchors subtract the
            // offset and height from the page height, for example 842 − 30 − 50 = 762.
            double absY = Anchor switch
            {
                AnchorCorner.BottomRight or AnchorCorner.BottomLeft => OffsetY,
                AnchorCorner.TopRight or AnchorCorner.TopLeft => pageHeightPts - OffsetY - Height,
                _ => OffsetY
            };

            return (absX, absY);
        }

        /// <summary>
        /// Retorna o offset absoluto com Y de cima para baixo (coordenadas web / canvas).
        /// </summary>
        public (double X, double Y) ToAbsoluteTopLeft(double pageWidthPts, double pageHeightPts)
        {
            var (absX, absY) = ToAbsolute(pageWidthPts, pageHeightPts);
            // Flips to a top-down origin and subtracts Height to land on the box's top edge. For
            // example, 842 − 762 − 50 = 30, which returns a top anchor's offset unchanged.
            double topLeftY = pageHeightPts - absY - Height;
            return (absX, topLeftY);
        }

        public SignatureRectangle CloneForPage(int newPageNumber)
        {
            // IsVisible is not copied, so every clone starts visible.
            return new SignatureRectangle
            {
                Anchor = this.Anchor,
                OffsetX = this.OffsetX,
                OffsetY = this.OffsetY,
                Width = this.Width,
                Height = this.Height,
                PageNumber = newPageNumber
            };
        }
        
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
