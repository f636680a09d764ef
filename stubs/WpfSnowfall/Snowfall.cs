// Заглушка WpfSnowfall.dll: анимация снега - это отрисовка, поэтому здесь только пустой элемент
// с теми свойствами, которые задает надстройка; снег он не рисует.
namespace WpfSnowfall
{
    using System.Windows.Controls;
    using System.Windows.Media;
    using WpfSnowfall.Models;

    public class Snowfall : Canvas
    {
        public Brush Fill { get; set; }

        public double EmissionRate { get; set; }

        public SnowflakeAnimation LeaveAnimation { get; set; }

        public double OpacityFactor { get; set; }

        public double ParticleSpeed { get; set; }

        public double ScaleFactor { get; set; }
    }
}

namespace WpfSnowfall.Models
{
    /// <summary>Как снежинка исчезает</summary>
    public enum SnowflakeAnimation
    {
        None,
        Fade,
    }
}
