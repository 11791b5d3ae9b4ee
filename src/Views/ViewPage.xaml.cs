using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PstSplit.Views
{
    public partial class ViewPage : System.Windows.Controls.UserControl
    {
        public ViewPage()
        {
            InitializeComponent();
        }

    
        private const int MaxDigits = 15;
        private static readonly Regex NumericRegex =
            new Regex("^[0-9]+$", RegexOptions.Compiled);


        /// <summary>
        /// The check runs on the resulting text, not the keystroke, so typing over a selection is
        /// measured after the replacement. For example, with 15 digits and 2 selected, typing one
        /// digit gives 14 and is allowed.
        /// </summary>
        private void UserControl_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Проверяем, что источник события - наш UserControl
            if (!(sender is System.Windows.Controls.UserControl)) return;

            // Получаем текстовое поле, которое сейчас в фокусе
            if (!(Keyboard.FocusedElement is TextBox textBox)) return;

            // Разрешаем только цифры
            if (!NumericRegex.IsMatch(e.Text))
            {
                e.Handled = true;  // Блокируем ввод нецифрового символа
                return;
            }

            // Вычисляем, как будет выглядеть текст после ввода этого символа
            string newText = GetTextAfterInput(textBox, e.Text);

            // Если итоговый текст длиннее 15 символов — блокируем
            if (newText.Length > MaxDigits)
            {
                e.Handled = true;
            }
        }


        /// <summary>
        /// Minus and decimal keys are blocked here as well as in PreviewTextInput, and so is the
        /// space bar, which a text box takes without raising PreviewTextInput. Editing and
        /// navigation keys return early and always pass.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Если фокус не на текстбоксе — не делаем ничего
            if (!(Keyboard.FocusedElement is TextBox))
                return;

            // Разрешаем стандартные команды (Backspace, Delete, стрелки,
            // Home/End, Tab)
            if (e.Key == Key.Back ||
                e.Key == Key.Delete ||
                e.Key == Key.Left ||
                e.Key == Key.Right ||
                e.Key == Key.Home ||
                e.Key == Key.End ||
                e.Key == Key.Tab)
            {
                return;
            }

            // Запрещаем клавиши минуса и десятичной точки, и пробел
            if (e.Key == Key.Space ||
                e.Key == Key.Subtract ||
                e.Key == Key.OemMinus ||
                e.Key == Key.Decimal ||
                e.Key == Key.OemPeriod)
            {
                e.Handled = true;
            }
        }



        /// <summary>
        /// Pasting applies the same rules as typing. The whole pasted string must be digits, and
        /// the merged text must be at most 15 characters, or the entire paste is cancelled.
        /// </summary>
        private void UserControl_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Получаем текстовое поле, которое сейчас в фокусе
            if (!(Keyboard.FocusedElement is TextBox textBox))
            {
                return;
            }

            // Если в буфере нет текста — запрещаем вставку
            if (!e.DataObject.GetDataPresent(DataFormats.Text))
            {
                e.CancelCommand();
                return;
            }

            // Безопасно извлекаем текст из буфера
            var pastedObj = e.DataObject.GetData(DataFormats.Text);
            // Non-string clipboard data becomes empty, and an empty string fails the "+" regex, so
            // that paste is cancelled.
            string pastedText = pastedObj as string ?? String.Empty;

            // Разрешаем только цифры
            if (!NumericRegex.IsMatch(pastedText))
            {
                e.CancelCommand();
                return;
            }

            // Вычисляем, как будет выглядеть текст после вставки
            string newText = GetTextAfterInput(textBox, pastedText);

            // Если итоговый текст длиннее 15 символов — блокируем
            if (newText.Length > MaxDigits)
            {
                e.CancelCommand();
            }
        }



        /// <summary>
        /// Builds the text as it would look after the input replaces the current selection. For
        /// example, "12345" with selection start 1 and length 2, given input "9", gives "1945".
        /// </summary>
        private static string GetTextAfterInput(TextBox textBox, string input)
        {
       
            string curText = textBox.Text;
            
            if (curText == null) curText = String.Empty;
            int selectionStart = textBox.SelectionStart;
            int selectionLength = textBox.SelectionLength;

            return curText.Remove(selectionStart, selectionLength)
                          .Insert(selectionStart, input);
        }
    }
}
