/*
 * Turns a ComboBox into a WPF command source. Whenever the selection changes, the bound Command is
 * executed with CommandParameter, and the box's IsEnabled follows the command's CanExecute.
 * Setting Command triggers CommandChanged, which unhooks the CanExecuteChanged handler from the
 * previous command and hooks it to the new one. A RoutedCommand is invoked with CommandTarget as
 * well; other commands get only the parameter.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WPFCommmand = System.Windows.Input;


namespace BRILELIN.Client.Controls
{
    public class ComboBoxWithCommand : ComboBox, WPFCommmand.ICommandSource
    {
        /// <summary>
        /// The change callback is what links assigning Command, whether from code or from a
        /// binding, to the event wiring in HookUpCommand.
        /// </summary>
        public static readonly DependencyProperty CommandProperty =
                      DependencyProperty.Register("Command", typeof(WPFCommmand.ICommand),
                      typeof(ComboBoxWithCommand), new PropertyMetadata((WPFCommmand.ICommand)null, new PropertyChangedCallback(CommandChanged)));
        public static readonly DependencyProperty CommandTargetProperty =
                      DependencyProperty.Register("CommandTarget", typeof(IInputElement),
                      typeof(ComboBoxWithCommand), new PropertyMetadata((IInputElement)null));
        public static readonly DependencyProperty CommandParameterProperty =
                          DependencyProperty.Register("CommandParameter", typeof(object),
                          typeof(ComboBoxWithCommand), new PropertyMetadata((object)null));
        /// <summary>
        /// Holds the handler attached to the current command, keeping a strong reference to it for
        /// as long as the control lives.
        /// </summary>
        private EventHandler canExecuteChangedHandler;

        public WPFCommmand.ICommand Command
        {
            get
            {
                return (WPFCommmand.ICommand)GetValue(CommandProperty);
            }
            set
            {
                SetValue(CommandProperty, value);
            }
        }

        public IInputElement CommandTarget
        {
            get
            {
                return (IInputElement)GetValue(CommandTargetProperty);
            }
            set
            {
                SetValue(CommandTargetProperty, value);
            }
        }

        public object CommandParameter
        {
            get
            {
                return GetValue(CommandParameterProperty);
            }
            set
            {
                SetValue(CommandParameterProperty, value);
            }
        }

        static void CommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var dbCommandPar = (ComboBoxWithCommand)d;
            dbCommandPar.HookUpCommand(e.OldValue as WPFCommmand.ICommand, e.NewValue as WPFCommmand.ICommand);
        }

        /// <summary>
        /// Removal runs only when there was a previous command, but adding runs every time;
        /// AddCommand itself skips a null new command, so clearing Command only detaches.
        /// </summary>
        private void HookUpCommand(WPFCommmand.ICommand oldCommand, WPFCommmand.ICommand newCommand)
        {
            if (oldCommand != null)
                RemoveCommand(oldCommand, newCommand);
            AddCommand(oldCommand, newCommand);
        }

        private void RemoveCommand(WPFCommmand.ICommand oldCommand, WPFCommmand.ICommand newCommand)
        {
            // A new delegate over the same method and instance compares equal to the one attached
            // earlier, so -= detaches it.
            EventHandler handler = new EventHandler(CanExecuteChanged);
            oldCommand.CanExecuteChanged -= handler;
        }

        private void AddCommand(WPFCommmand.ICommand oldCommand, WPFCommmand.ICommand newCommand)
        {
            EventHandler handler = new EventHandler(CanExecuteChanged);
            canExecuteChangedHandler = handler;
            if (newCommand != null)
                newCommand.CanExecuteChanged += canExecuteChangedHandler;
        }

        /// <summary>
        /// Reads the current Command rather than the sender and sets IsEnabled from CanExecute.
        /// With no Command nothing changes, so the box keeps its last enabled state.
        /// </summary>
        private void CanExecuteChanged(object sender, EventArgs e)
        {
            if (this.Command != null)
            {
                WPFCommmand.RoutedCommand command = this.Command as WPFCommmand.RoutedCommand;

                // If a RoutedCommand.
                if (command != null)
                {
                    if (command.CanExecute(CommandParameter, CommandTarget))
                        this.IsEnabled = true;
                    else
                        this.IsEnabled = false;
                }
                // If a not RoutedCommand.
                else
                {
                    if (Command.CanExecute(CommandParameter))
                        this.IsEnabled = true;
                    else
                        this.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// The base call runs first, so the selection properties already hold the new selection
        /// when the command executes. Every selection change, including one made from code,
        /// triggers execution.
        /// </summary>
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {     
            base.OnSelectionChanged(e);
            if (Command != null)
            {
                WPFCommmand.RoutedCommand command = Command as WPFCommmand.RoutedCommand;

                // If a RoutedCommand
                if (command != null)
                    command.Execute(CommandParameter, CommandTarget);
                // If a not RoutedCommand
                else
                    Command.Execute(CommandParameter);
            }
        }
    }
}
