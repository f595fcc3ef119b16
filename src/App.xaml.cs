using System.Windows;

namespace SLLidarCSDemo
{
    public partial class App : Application
    {
    }
}
