using System.Windows;

namespace FpsAudioDemux;

public partial class App : Application
{
}
