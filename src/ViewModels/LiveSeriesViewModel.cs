/*
 * Describes one live chart series: its name, index, PWM flag, color and visibility. Color and
 * IsVisible call OnPropertyChanged on every assignment, while IsPWM, DisplayName and Index are
 * plain auto-properties that do not. ChangeColorCommand lets the user pick a new color in a
 * Windows Forms dialog.
 */
using HTControl.Common;
using HTControl.Controls.ViewModels.Common;
using HTControl.SerialPort;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Forms;

namespace HTControl.ViewModels
{
    public class LiveSeriesViewModel : ViewModelBase
    {
        public bool IsPWM { get; set; }
        public string DisplayName { get; set; }
        private Color _color;
        public Color Color { get
            {
                return _color;
            }
            set
            {
                _color = value;
                OnPropertyChanged("Color");
            }
        }
        private bool _isVisible;
        public bool IsVisible
        {
            get
            {
                return _isVisible;
            }
            set
            {
                _isVisible = value;
                OnPropertyChanged("IsVisible");
            }
        }
        public int Index { get; set; }

        public LiveSeriesViewModel()
        {
            // Series start black until a color is assigned.
            _color = Colors.Black;
        }

        /// <summary>
        /// Only an OK result changes Color. The dialog's System.Drawing color is rebuilt as a WPF
        /// Color from its A, R, G and B components, and assigning Color raises its notification.
        /// </summary>
        private void ChangeColor(object param)
        {
            using ColorDialog dialog = new ColorDialog();

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                Color = Color.FromArgb(dialog.Color.A, dialog.Color.R, dialog.Color.G, dialog.Color.B);
        }

        public ICommand ChangeColorCommand
        {
            get
            {
                // Each read builds a new RelayCommand bound to ChangeColor.
                return new RelayCommand(new Action<object>(ChangeColor));
            }
        }
    }
}
