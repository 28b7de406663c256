/*
 * Drives a fiscal register over one serial port through a single exchange routine. Each public
 * command method builds a command byte and its parameters with a BinaryWriter, raises
 * DataSendEvent with a hex dump, and passes the bytes to SendCommand. SendCommand performs an
 * ENQ/ACK handshake, sends an STX frame with DLE escaping and an XOR checksum, waits for the
 * device's own ENQ, then reads, verifies and unescapes the reply and interprets its status byte
 * through GetErrors. Results go to Globals (ErrorCode, ErrorText, IsError, TempBuf) more than to
 * return values. All state is static, including the port and the shared buffers, so OpenPort must
 * succeed first and exchanges must never overlap.
 */
using System;
using System.IO;
using System.Threading;
using System.Text;
using RJCP.IO.Ports;
using FelixCore.Enums;

namespace FelixCore
{
    /// <summary>
    /// Every member except ClearCommBuf is static, so all instances share one port, one pair of
    /// buffers and one set of settings.
    /// </summary>
    public class FrCore
    {
        /// <summary>
        /// Protocol control bytes.
        /// </summary>
        private const byte Stx = 2;
        private const byte Ack = 6;
        private const byte Enq = 5;
        private const byte Eot = 4;
        private const byte Nak = 21;
        private const byte Dle = 16;
        private const byte Etx = 3;
        private const byte Fs = 28;

        /// <summary>
        /// The one port shared by every call. OpenPort configures and opens it; SendCommand assumes
        /// it is open, and a closed port makes the first handshake write throw, which is reported
        /// as code 52.
        /// </summary>
        private static SerialPortStream _port = new SerialPortStream();

        /// <summary>
        /// Scratch buffers shared by all exchanges. SendCommand replaces RxBuf with an array of the
        /// expected reply size and later trims it to the bytes actually read. TxBuf stays at 260
        /// bytes, so STX, two zero bytes, the escaped command, ETX and the checksum must together
        /// fit in it.
        /// </summary>
        private static byte[] RxBuf = new byte[260];
        private static byte[] TxBuf = new byte[260];

        /// <summary>
        /// Both events carry the bytes as a BitConverter hex string (pairs joined by dashes, such
        /// as 01-0A) and the EnumFrCommand name of the first command byte. DataSendEvent fires
        /// before framing; DataReceiveEvent fires after the reply is unescaped, even when its
        /// checksum has failed.
        /// </summary>
        public delegate void DataReceiveHandlerDelegate(string message, string command);
        public static event DataReceiveHandlerDelegate DataReceiveEvent;
        public delegate void DataSendHandlerDelegate(string message, string command);
        public static event DataSendHandlerDelegate DataSendEvent;

        public static string TextBuf = "";
        public static int PortIndex;
        /// <summary>
        /// Read by OpenPort only when it opens the port, so changes take effect on the next
        /// OpenPort call. StrBaud must parse as an int, or OpenPort fails with code 50.
        /// </summary>
        public static string StrPort = "COM1";
        public static string StrBaud = "115200";
        /// <summary>
        /// Sent only by ModeEnter, after conversion with Globals.StrToBCD. The other commands that
        /// carry a leading parameter byte write a literal zero instead.
        /// </summary>
        public static string Password = "";

        /// <summary>
        /// Drops anything still queued in either direction. Because this is an instance method,
        /// callers need an FrCore object even though the port it acts on is static.
        /// </summary>
        public void ClearCommBuf()
        {
            _port.DiscardInBuffer();
            _port.DiscardOutBuffer();
        }

        /// <summary>
        /// Opens from scratch: an already open port is closed first, so new PortName and BaudRate
        /// values take effect. Any exception, including a non-numeric StrBaud or a port that cannot
        /// be opened, becomes code 50 in Globals and a false return. IsError is not touched.
        /// </summary>
        public static bool OpenPort()
        {
            try
            {
                if (_port.IsOpen)
                {
                    _port.Close();
                }
                // int.Parse throws here for text such as "115200b"; the catch below turns that
                // into code 50 before the port name is even applied.
                _port.BaudRate = int.Parse(StrBaud);
                _port.PortName = StrPort;
                _port.Open();
                return true;
            }
            catch (Exception)
            {
                Globals.ErrorText = "50 - Ошибка открытия порта.";
                Globals.ErrorCode = 50;
                return false;
            }
        }

        /// <summary>
        /// Closing a port that is not open does nothing and still returns true. Only an exception
        /// from Close produces code 51.
        /// </summary>
        public static bool ClosePort()
        {
            try
            {
                if (_port.IsOpen)
                {
                    _port.Close();
                }
                return true;
            }
            catch (Exception)
            {
                Globals.ErrorText = "51 - Ошибка закрытия порта.";
                Globals.ErrorCode = 51;
                return false;
            }
        }

        /// <summary>
        /// Checks the reply checksum by XOR-ing RxBuf from index 1 (after STX) through the ETX that
        /// ends the frame, then comparing the result with the byte right after that ETX. The XOR
        /// runs over the bytes as received, escape DLEs included, which matches how SendCommand
        /// computes its outgoing checksum over the escaped frame. Example: 02 41 00 03 42 gives
        /// 41^00^03 = 42, equal to the trailing byte, so the result is true. A reply cut short
        /// before its terminating ETX and the checksum byte after it gives false.
        /// </summary>
        private static bool CRC_Read(int len)
        {
            int i;
            byte receivedCrc = 0;
            byte computedCrc = 0;
            // escapeOpen is set on a DLE that escapes a following DLE or ETX, and cleared on the
            // escaped DLE after it. This lets the ETX test below tell escaped data from the byte
            // that closes the frame.
            bool escapeOpen = false;
            // The loop stops before the last byte, so each look-ahead at i + 1 stays in the reply.
            for (i = 1; i < len - 1; i++)
            {

                if (RxBuf[i] == Dle)
                {
                    bool escapeStarted = false;
                    // A DLE followed by DLE or ETX begins an escape pair, unless one is already
                    // open.
                    if (RxBuf[i + 1] == Dle || RxBuf[i + 1] == Etx)
                    {
                        if (!escapeOpen)
                        {
                            escapeOpen = true;
                            escapeStarted = true;
                        }
                    }
                    // A DLE directly after a DLE is the escaped data byte, which closes the pair
                    // opened by the previous byte.
                    if (!escapeStarted && RxBuf[i - 1] == Dle)
                    {
                        if (escapeOpen)
                        {
                            escapeOpen = false;
                        }
                    }
                }

                // The XOR comes before the end test, so the terminating ETX is part of the sum, as
                // it is on the sending side.
                computedCrc ^= RxBuf[i];
                // An ETX ends the frame when no DLE precedes it, or when the preceding DLE was
                // itself escaped data. Trace 10 10 03: the first DLE sets escapeOpen, the second
                // clears it, so the 03 is the terminator. In 10 03 the DLE sets escapeOpen, and the
                // 03 is treated as data.
                if ((RxBuf[i] == Etx && RxBuf[i - 1] != Dle) || (RxBuf[i] == Etx && RxBuf[i - 1] == Dle && !escapeOpen))
                {
                    // The received checksum is the byte after the terminating ETX; the loop stops
                    // here so trailing bytes are ignored.
                    receivedCrc = RxBuf[i + 1];
                    break;
                }
            }
            if (i >= len - 1) { return false; }
            if (receivedCrc != computedCrc) { return false; }
            return true;
        }

        /// <summary>
        /// Maps the device status byte in charOtv[0] to a numbered message and overwrites IsError,
        /// ErrorCode and ErrorText on every call. The returned stop flag is what SendCommand treats
        /// as success, and it is true only for 0x00, 0x01 and 0x16. Repeat_Command is reset to true
        /// on entry and cleared only for 0x16. A byte with no case leaves the text empty, IsError
        /// false and stop false, so the command counts as failed with no message.
        /// </summary>
        private static (bool stop, string textErr) GetErrors(byte[] charOtv, bool Bool_ErrorWin)
        {
            string strOtvet = "";
            bool pr_err = false;
            Globals.Repeat_Command = true;
            bool Bool_Stop = false;
            switch (charOtv[0])
            {
                // Status 0x00 is the only code that is both successful and leaves IsError false.
                case 0x00:
                    {
                        strOtvet = " 00 - Ошибок нет. Команда выполнена.";
                        pr_err = false;
                        Bool_ErrorWin = false;
                        Bool_Stop = true;
                        break;
                    }
                // 0x01 counts as success (stop true) yet sets IsError. Callers that test IsError
                // alone will see this as an error even though SendCommand returned true.
                case 0x01:
                    {
                        strOtvet = " 01 - Контрольная лента обработана без ошибок.";
                        pr_err = true;
                        Bool_ErrorWin = false;
                        Bool_Stop = true;
                        break;
                    }
                // A cancelled cheque returns stop false, so SendCommand reports the command that
                // received it as failed.
                case 0x03:
                    {
                        strOtvet = " 03 - Чек отменён.";
                        pr_err = true;
                        Bool_ErrorWin = false;
                        Bool_Stop = false;
                        break;
                    }
                case 0x08:
                    {
                        strOtvet = " 08 - Неверная цена (сумма).";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x0A:
                    {
                        strOtvet = " 0A - Неверное количество.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x0B:
                    {
                        strOtvet = " 0B - Переполнение счётчика наличности.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x0C:
                    {
                        strOtvet = " 0C - Невозможно сторно последней операции.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x0D:
                    {
                        strOtvet = " 0D - Сторно по коду невозможно.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x0E:
                    {
                        strOtvet = " 0E - Невозможен повтор последней операции.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x0F:
                    {
                        strOtvet = " 0F - Повторная скидка на операцию невозможна.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x10:
                    {
                        strOtvet = " 10 - Скидка/надбавка на предыдущую операцию невозможна.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x11:
                    {
                        strOtvet = " 11 - Неверный код товара.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x12:
                    {
                        strOtvet = " 12 - Зарезервировано.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x13:
                    {
                        strOtvet = " 13 - Неверный формат.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x14:
                    {
                        strOtvet = " 14 - Неверная длина.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x15:
                    {
                        strOtvet = " 15 - ККТ заблокирован в режиме ввода даты.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                // 0x16 is the only code that clears Repeat_Command. For command 0x64, SendCommand
                // also treats it as success and sets Globals.again.
                case 0x16:
                    {
                        strOtvet = " 16 - Требуется подтверждение ввода даты.";
                        pr_err = true;
                        Globals.Repeat_Command = false;
                        Bool_Stop = true;
                        break;
                    }
                case 0x18:
                    {
                        strOtvet = " 18 - Нет больше данных для передачи ПО ККТ.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x19:
                    {
                        strOtvet = " 19 - Нет подтверждения или отмены продажи.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x1A:
                    {
                        strOtvet = " 1A - Отчёт с гашением прерван. Вход в режим невозможен.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x1B:
                    {
                        strOtvet = " 1B - Отключение контроля наличности невозможно.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x1E:
                    {
                        strOtvet = " 1E - Вход в режим заблокирован.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x1F:
                    {
                        strOtvet = " 1F - Проверьте дату и время.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x20:
                    {
                        strOtvet = " 20 - Дата и время в ККТ меньше чем в ФН.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x21:
                    {
                        strOtvet = " 21 - Смена открыта, архив ФН не закрыт.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x3D:
                    {
                        strOtvet = " 3D - Зарезервировано.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x3E:
                    {
                        strOtvet = " 3E - Зарезервировано.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x3F:
                    {
                        strOtvet = " 3F - Переполнение буфера чека.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x40:
                    {
                        strOtvet = " 40 - Недостаточное количество товара.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x41:
                    {
                        strOtvet = " 41 - Сторнируемое количество больше проданного.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x42:
                    {
                        strOtvet = " 42 - Зарезервировано.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x43:
                    {
                        strOtvet = " 43 - Данный товар не продавался в чек, сторно невозможно.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x44:
                    {
                        strOtvet = " 44 - Memo Plus заблокировано с ПК.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x45:
                    {
                        strOtvet = " 45 - Ошибка контрольной суммы таблицы настроек Memo Plus.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x46:
                    {
                        strOtvet = " 46 - Неверная команда от ККТ.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x66:
                    {
                        strOtvet = " 66 - Команда не реализуется в данном режиме ККТ.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x67:
                    {
                        strOtvet = " 67 - Нет бумаги.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x68:
                    {
                        strOtvet = " 68 - Нет связи с принтером чеков.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x69:
                    {
                        strOtvet = " 69 - Механическая ошибка печатающего устройства.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x6A:
                    {
                        strOtvet = " 6A - Неверный тип чека.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x6B:
                    {
                        strOtvet = " 6B - Нет больше строк картинки.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x6C:
                    {
                        strOtvet = " 6C - Неверный номер регистра.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x6D:
                    {
                        strOtvet = " 6D - Недопустимое целевое устройство.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x6E:
                    {
                        strOtvet = " 6E - Нет места в массиве картинок.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x6F:
                    {
                        strOtvet = " 6F - Неверный номер картинки / картинка отсутствует.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x70:
                    {
                        strOtvet = " 70 - Сумма сторно больше, чем было получено данным типом оплаты.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x71:
                    {
                        strOtvet = " 71 - Сумма неналичных платежей превышает сумму чека.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x72:
                    {
                        strOtvet = " 72 - Сумма платежей меньше суммы чека.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x73:
                    {
                        strOtvet = " 73 - Накопление меньше суммы возврата или аннулирования.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x75:
                    {
                        strOtvet = " 75 - Переполнение суммы платежей.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x76:
                    {
                        strOtvet = " 76 - Смена закрыта,  операция не возможна.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x7A:
                    {
                        strOtvet = " 7A - Данная модель ККТ не может выполнить команду.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x7B:
                    {
                        strOtvet = " 7B - Неверная величина скидки/надбавки.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x7C:
                    {
                        strOtvet = " 7C - Операция после скидки/надбавки невозможна.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x7D:
                    {
                        strOtvet = " 7D - Неверная секция.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x7E:
                    {
                        strOtvet = " 7E - Неверный вид оплаты.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x7F:
                    {
                        strOtvet = " 7F - Переполнение при умножении.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x80:
                    {
                        strOtvet = " 80 - Операция завершена в таблице настроек.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x81:
                    {
                        strOtvet = " 81 - Переполнение итога чека.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x82:
                    {
                        strOtvet = " 82 - Открыт чек аннулирования - операция невозможна.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x84:
                    {
                        strOtvet = " 84 - Переполнение буфера печати.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x86:
                    {
                        strOtvet = " 86 - Вносимая клиентом сумма, меньше суммы чека.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x87:
                    {
                        strOtvet = " 87 - Открыт чек возврата - операция невозможна.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x88:
                    {
                        strOtvet = " 88 - Смена превысила 24 часа.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x89:
                    {
                        strOtvet = " 89 - Открыт чек продажи - операция невозможна.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x8A:
                    {
                        strOtvet = " 8A - Переполнение ФП.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x8C:
                    {
                        strOtvet = " 8C - Неверный пароль.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x8D:
                    {
                        strOtvet = " 8D - Зарезервировано.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x8E:
                    {
                        strOtvet = " 8E - Зарезервировано.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x8F:
                    {
                        strOtvet = " 8F - Обнуленная касса (повторное гашение невозможно).";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x91:
                    {
                        strOtvet = " 91 - Неверный номер таблицы.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x92:
                    {
                        strOtvet = " 92 - Неверный номер ряда.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x93:
                    {
                        strOtvet = " 93 - Неверный номер поля.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x94:
                    {
                        strOtvet = " 94 - Неверная дата.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x95:
                    {
                        strOtvet = " 95 - Неверное время.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x96:
                    {
                        strOtvet = " 96 - Сумма чека по секции меньше суммы сторно.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x97:
                    {
                        strOtvet = " 97 - Подсчет суммы сдачи невозможен.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x98:
                    {
                        strOtvet = " 98 - В ККТ нет денег для выплаты.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x9A:
                    {
                        strOtvet = " 9A - Чек закрыт - операция невозможна.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x9B:
                    {
                        strOtvet = " 9B - Чек открыт - операция невозможна.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x9C:
                    {
                        strOtvet = " 9C - Необходимо провести гашение.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x9D:
                    {
                        strOtvet = " 9D - ККТ заблокирован, ждёт ввода пароля доступа к ФП.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x9E:
                    {
                        strOtvet = " 9E - Заводской номер уже задан.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0x9F:
                    {
                        strOtvet = " 9F - Исчерпано количество перерегистраций.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xA0:
                    {
                        strOtvet = " A0 - Ошибка ОЗУ.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xA2:
                    {
                        strOtvet = " A2 - Неверная смена.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xA3:
                    {
                        strOtvet = " A3 - Неверный тип отчета.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xA4:
                    {
                        strOtvet = " A4 - Недопустимый пароль.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xA5:
                    {
                        strOtvet = " A5 - Недопустимый заводской номер ККТ.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xA6:
                    {
                        strOtvet = " A6 - Недопустимый РНМ.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xA7:
                    {
                        strOtvet = " A7 - Недопустимый ИНН.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xA8:
                    {
                        strOtvet = " A8 - ККТ не зарегистрирована.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xA9:
                    {
                        strOtvet = " A9 - Не задан заводской номер.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xAA:
                    {
                        strOtvet = " AA - Нет отчётов.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xAB:
                    {
                        strOtvet = " AB - Режим не активизирован.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xAC:
                    {
                        strOtvet = " AC - Нет указанного чека в КЛ.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xAD:
                    {
                        strOtvet = " AD - Нет больше записей КЛ.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xAE:
                    {
                        strOtvet = " AE - Зарезервировано.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xB0:
                    {
                        strOtvet = " B0 - Требуется выполнение общего гашения.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xB1:
                    {
                        strOtvet = " B1 - Команда не разрешена введёнными кодами защиты ККТ.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xB2:
                    {
                        strOtvet = " B2 - Невозможна отмена скидки/надбавки.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xB3:
                    {
                        strOtvet = " B3 - Невозможно закрыть чек данным типом оплаты.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xBA:
                    {
                        strOtvet = " BA - Ошибка обмена с фискальным модулем.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xBE:
                    {
                        strOtvet = " BE - Проведите тех. обслуживание.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xC8:
                    {
                        strOtvet = " C8 - Зарезервировано.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xC9:
                    {
                        strOtvet = " C9 - Нет связи с внешним устройством.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xCA:
                    {
                        strOtvet = " CA - Зарезервировано.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xCB:
                    {
                        strOtvet = " CB - Зарезервировано.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xCC:
                    {
                        strOtvet = " CC - Зарезервировано.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xCD:
                    {
                        strOtvet = " CD - Неверный делитель.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xCF:
                    {
                        strOtvet = " CF - В ККТ произведено 50 активизаций.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xD0:
                    {
                        strOtvet = " D0 - Активизация данного ФН в составе данного ККТ невозможна.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xD1:
                    {
                        strOtvet = " D1 - Перегрев головки принтера.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xD2:
                    {
                        strOtvet = " D2 - Ошибка на уровне интерфейса I2C.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xD3:
                    {
                        strOtvet = " D3 - Неизвестная команда ФН, неверный формат посылки или неизвестные параметры.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xD4:
                    {
                        strOtvet = " D4 - Неверное состояние ФН.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xD5:
                    {
                        strOtvet = " D5 - Ошибка ФН.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xD6:
                    {
                        strOtvet = " D6 - Ошибка КС команды ФН.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xD7:
                    {
                        strOtvet = " D7 - Закончен срок эксплуатации (ЗАМЕНИТЬ ФН).";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xD8:
                    {
                        strOtvet = " D8 - Архив ФН переполнен.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xD9:
                    {
                        strOtvet = " D9 - Неверная дата и/или время ФН.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xDA:
                    {
                        strOtvet = " DA - В ФН нет запрошенных данных.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xDB:
                    {
                        strOtvet = " DB - Некорректный параметрт команды ФН.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xE2:
                    {
                        strOtvet = " E2 - Превышение размера TLV данных ФН.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xE3:
                    {
                        strOtvet = " E3 - Нет транспорт соединения.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xE4:
                    {
                        strOtvet = " E4 - исчерпан ресурс КС(криптографического сопроцессора) ФН.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xE5:
                    {
                        strOtvet = " E5 - Неверный номер ФН.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xE6:
                    {
                        strOtvet = " E6 - Исчерпан ресурс хранен данных в ФН.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xE7:
                    {
                        strOtvet = " E7 - Исчерпан ресурс ожидания передачи сообщения на  ОФД.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xE8:
                    {
                        strOtvet = " E8 - Смена более 24 часов.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xE9:
                    {
                        strOtvet = " E9 - Неверная разница во времени между 2 операциями.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xF2:
                    {
                        strOtvet = " F2 - Сообщение ОФД не может быть принято.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xF3:
                    {
                        strOtvet = " F3 - Некорректный ответ.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xF4:
                    {
                        strOtvet = " F4 - Налог уже зарегистрирован.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xF5:
                    {
                        strOtvet = " F5 - Неверный параметр.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xF6:
                    {
                        strOtvet = " F6 - Неверный тип налогооблажения.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xF7:
                    {
                        strOtvet = " F7 - Ошибка обмена с блоком связи.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xF8:
                    {
                        strOtvet = " F8 - Нет ответа от ОФД.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xF9:
                    {
                        strOtvet = " F9 - Не переданы данные на ОФД.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xFA:
                    {
                        strOtvet = " FA - Сумма чека больше накоплений прихода/расхода.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xFB:
                    {
                        strOtvet = " FB - Неверный адрес электронной почты отправителя чека.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xFC:
                    {
                        strOtvet = " FC - Невозможно установить признак платёжного агента в чеке,\nт.к. он не был установлен при регистрации ККТ.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xFD:
                    {
                        strOtvet = " FD - Сумма вознаграждения платёжного агента больше суммы платежа.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xFE:
                    {
                        strOtvet = " FE - Сумма налога больше суммы чека.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
                case 0xFF:
                    {
                        strOtvet = " FF - Не верный признак предмета расчёта.";
                        pr_err = true;
                        Bool_Stop = false;
                        break;
                    }
            }
            // Globals are written after the switch, so even an unmatched code replaces the
            // previous ErrorText with an empty string and sets ErrorCode to the raw byte value.
            Globals.IsError = pr_err;
            Globals.ErrorCode = charOtv[0];
            Globals.ErrorText = strOtvet;

            return (Bool_Stop, strOtvet);
        }

        /// <summary>
        /// Runs one complete exchange for the command bytes in data and returns true only when
        /// every step succeeds and the device status counts as success. kolIn is the largest reply
        /// accepted in a single read. Failures set Globals.ErrorCode: 52 when the handshake or
        /// frame delivery gets no ACK, 53 when the device does not start or frame its reply, 54 on
        /// a bad reply checksum, and otherwise the device status through GetErrors. The unescaped
        /// reply stays in RxBuf and is copied to Globals.TempBuf for callers to parse.
        /// </summary>
        private static bool SendCommand(byte[] data, int kolIn, bool prInData, bool prKodError)
        {
            bool failed = true;
            int ii;
            int kolOut;
            byte[] command = new byte[2];
            // Only KodError[0] is used. It receives the status byte taken from the reply and is
            // passed to GetErrors as its charOtv.
            byte[] KodError = new byte[2];

            try
            {
                // A fresh receive buffer of kolIn bytes. The handshake and acknowledgement reads
                // below use only its first byte; the full size matters only for the reply read.
                RxBuf = new byte[kolIn];
                TxBuf[0] = Enq;

                // Line handshake: ENQ is sent up to five times, each with a 1 s read timeout,
                // until the device answers ACK. Any exception raised in this block is reported as
                // code 52, the same as a plain lack of ACK.
                for (ii = 0; ii < 5; ii++)
                {
                    _port.WriteTimeout = 500;
                    _port.Write(TxBuf, 0, 1);
                    // Cleared before each read, so a read that delivers nothing cannot leave an
                    // earlier ACK in place and be mistaken for a fresh one.
                    RxBuf[0] = 0;
                    _port.ReadTimeout = 1000;
                    _port.Read(RxBuf, 0, 1);
                    if (RxBuf[0] == Ack)
                    {
                        failed = false;
                        break;
                    }
                }
                if (failed)
                {
                    Globals.ErrorText = "52 - Нет связи.";
                    Globals.ErrorCode = 52;
                    return false;
                }
            }
            catch (Exception)
            {
                Globals.ErrorText = "52 - Нет связи.";
                Globals.ErrorCode = 52;
                return false;
            }

            // Frame layout: STX, two zero bytes, the command bytes with each 0x10 or 0x03 preceded
            // by a 0x10 escape, ETX, then the XOR of every byte between STX and the checksum.
            // Example: data 10 05 becomes 02 00 00 10 10 05 03 06, since 00^00^10^10^05^03 = 06.
            TxBuf[0] = Stx;
            // command[0] keeps the command code for the status decoding and the special cases
            // further down, because data itself is not consulted there.
            command[0] = data[0];
            TxBuf[1] = 0;
            TxBuf[2] = 0;
            kolOut = 3;
            // kolOut tracks the next free TxBuf index. A payload too long for the 260-byte TxBuf
            // throws here, outside any try, so the exception reaches the caller without a code
            // being set in Globals.
            for (ii = 0; ii < data.Length; ii++)
            {
                if (data[ii] == Dle || data[ii] == Etx)
                {
                    TxBuf[kolOut] = Dle;
                    kolOut++;
                }
                TxBuf[kolOut] = data[ii];
                kolOut++;
            }
            TxBuf[kolOut] = Etx;
            kolOut++;
            // The checksum slot starts at zero and accumulates the XOR of TxBuf[1] through the
            // ETX; STX at index 0 is left out.
            TxBuf[kolOut] = 0;
            for (ii = 1; ii < kolOut; ii++)
            {
                TxBuf[kolOut] ^= TxBuf[ii];
            }
            // kolOut now includes the checksum byte and is the exact number of bytes to send.
            kolOut++;

            failed = true;

            try
            {
                // The whole frame is resent up to ten times, each attempt waiting 2 s for ACK. Any
                // other reply byte, including a NAK, simply causes a resend.
                for (ii = 0; ii < 10; ii++)
                {
                    _port.WriteTimeout = 100;
                    _port.Write(TxBuf, 0, kolOut);
                    RxBuf[0] = 0;
                    _port.ReadTimeout = 2000;
                    _port.Read(RxBuf, 0, 1);
                    if (RxBuf[0] == Ack)
                    {
                        failed = false;
                        break;
                    }
                }

                if (failed)
                {
                    Globals.ErrorText = "52 - Нет связи.";
                    Globals.ErrorCode = 52;
                    return false;
                }
            }
            catch (Exception)
            {
                Globals.ErrorText = "52 - Нет связи.";
                Globals.ErrorCode = 52;
                return false;
            }

            // EOT ends the sending phase; from here the device must open its reply with its own
            // ENQ. Exceptions from the writes and reads after this point are not caught in this
            // method and reach the caller.
            TxBuf[0] = Eot;
            _port.Write(TxBuf, 0, 1);

            RxBuf[0] = 0;
            // The device gets up to 50 s to start its reply. This timeout also stays in force for
            // the bulk reply read below, because ReadTimeout is not changed again before it.
            _port.ReadTimeout = 50000;
            _port.Read(RxBuf, 0, 1);

            // Any first byte other than ENQ, including a zero from an empty read, is reported as
            // code 53 with nothing acknowledged.
            if (RxBuf[0] != Enq)
            {
                Globals.ErrorText = "53 - Нет ответа.";
                Globals.ErrorCode = 53;
                return false;
            }

            TxBuf[0] = Ack;

            _port.WriteTimeout = 500;
            _port.Write(TxBuf, 0, 1);
            // After ACK, the reply is taken in one Read of at most kolIn bytes after a 200 ms
            // pause. kolIn becomes the count actually read and RxBuf is trimmed to it, so a reply
            // that has not fully arrived by then is processed only as far as it arrived.
            Thread.Sleep(200);
            kolIn = _port.Read(RxBuf, 0, kolIn);
            Array.Resize(ref RxBuf, kolIn);

            // A reply must start with STX. Otherwise, or when nothing came, code 53 is set and
            // neither ACK nor NAK is sent.
            if (kolIn == 0 || RxBuf[0] != Stx)
            {
                Globals.ErrorText = "53 - Нет ответа.";
                Globals.ErrorCode = 53;
                return false;
            }

            // The checksum verdict is only recorded in TxBuf[0] here. The NAK or ACK is sent
            // later, after the reply has been unescaped, reported and its status byte extracted.
            if (CRC_Read(kolIn) == false)
            {
                TxBuf[0] = Nak;
            }
            else
            {
                TxBuf[0] = Ack;
            }

            // TempRxBuf is one byte longer than the reply, so the look-ahead at ii + 1 on the last
            // byte reads a zero instead of running past the end.
            byte[] TempRxBuf = new byte[RxBuf.Length + 1];
            Array.Copy(RxBuf, TempRxBuf, kolIn);

            // Unescaping removes each DLE that precedes a DLE or ETX and writes back into RxBuf in
            // place. kolOut never exceeds ii, so no unread byte is overwritten. Example: 02 41 10
            // 03 03 X becomes 02 41 03 03 X, with the escaped ETX kept as data.
            kolOut = 0;
            for (ii = 0; ii < kolIn; ii++)
            {
                if (TempRxBuf[ii] == Dle)
                {
                    if (TempRxBuf[ii + 1] == Dle || TempRxBuf[ii + 1] == Etx)
                    {
                        ii++;
                    }
                }
                RxBuf[kolOut] = TempRxBuf[ii];
                kolOut++;
            }
            // Globals.TempBuf receives the kolOut bytes of the unescaped reply. This is the reply
            // the query methods leave for their callers, and it is refreshed on every exchange
            // that gets this far, whether or not the checksum matched.
            Globals.TempBuf = new byte[kolOut];
            Array.Copy(RxBuf, Globals.TempBuf, kolOut);
            DataReceiveEvent?.Invoke(BitConverter.ToString(Globals.TempBuf), ((EnumFrCommand)data[0]).ToString());
            // Status byte position: for command 0x3F it is RxBuf[2], unless RxBuf[1] is 0x44, in
            // which case the status is taken as zero. For command 0xA5 it is RxBuf[1]. For every
            // other command it is RxBuf[2]. It is read only from a reply whose checksum matched.
            if (prKodError && TxBuf[0] == Ack)
            {
                if (command[0] == (byte)EnumFrCommand.GetStatusPtk)
                {
                    if (RxBuf[1] != 0x44)
                    {
                        KodError[0] = RxBuf[2];
                    }
                    else
                    {
                        KodError[0] = 0x00;
                    }
                }
                else
                {
                    if (command[0] == (byte)EnumFrCommand.GetDeviceType)
                    {
                        KodError[0] = RxBuf[1];
                    }
                    else
                    {
                        KodError[0] = RxBuf[2];
                    }
                }
            }
            else
            {
                // Without status checking, the status byte is ignored and only the checksum
                // outcome below decides the result.
                failed = false;
            }

            // A bad checksum sends NAK and fails with code 54. The device is not asked to resend,
            // and no status byte is interpreted.
            if (TxBuf[0] == Nak)
            {
                _port.Write(TxBuf, 0, 1);
                Globals.ErrorText = "54 - Ошибка контрольной суммы ответа.";
                Globals.ErrorCode = 54;
                return false;
            }

            if (TxBuf[0] == Ack)
            {
                _port.Write(TxBuf, 0, 1);
            }

            // One more byte is read with a 500 ms timeout and not examined, so whatever the device
            // sends after the acknowledgement is taken off the line before the next exchange.
            RxBuf[0] = 0;
            _port.ReadTimeout = 500;
            _port.Read(RxBuf, 0, 1);

            if (prKodError)
            {
                // These command and status pairs count as success: status 0x18 for command 0x84,
                // status 0x7A or 0x46 for command 0xE0, and status 0x16 for command 0x64. Only the
                // last pair calls GetErrors. The others leave Globals holding the error code and
                // text from an earlier call.
                if ((command[0] == 0x84 && KodError[0] == 0x18) ||
                    (command[0] == 0xE0 && KodError[0] == 0x7A) ||
                    (command[0] == 0xE0 && KodError[0] == 0x46) ||
                    (command[0] == (byte)EnumFrCommand.SetDate && KodError[0] == 0x16))
                {
                    if (command[0] == 0x84 && KodError[0] == 0x18)
                    {
                        failed = false;
                    }
                    if (command[0] == 0xE0 && KodError[0] == 0x7A || command[0] == 0xE0 && KodError[0] == 0x46)
                    {
                        failed = false;
                    }
                    if (command[0] == (byte)EnumFrCommand.SetDate && KodError[0] == 0x16)
                    {
                        // GetErrors returns stop true for 0x16, so this path clears the failure
                        // flag and sets Globals.again. ProgDateFR resets again before it sends, so
                        // after that call the flag reflects only its own exchange.
                        if (GetErrors(KodError, true).stop == true)   // пришло подтверждение ввода даты
                        {
                            if (KodError[0] == 0x16)
                            {
                                failed = false;
                                Globals.again = true;
                            }
                            else
                            { // послали подтверждения ввода даты
                                failed = true;
                            }
                        }
                    }
                }
                else
                {
                    // Status 0x18 is accepted for commands 0x7B, 0x7C and 0x7D without calling
                    // GetErrors. Any other status, including 0x18 for other commands, fails unless
                    // GetErrors reports stop, which only 0x00, 0x01 and 0x16 do.
                    if (KodError[0] == 0x18)
                    {
                        if (command[0] == 0x7B || command[0] == 0x7C || command[0] == 0x7D)
                        {
                            failed = false;
                        }
                        else
                        {
                            failed = GetErrors(KodError, true).stop == false;
                        }
                    }
                    else
                    {
                        failed = GetErrors(KodError, true).stop == false;
                    }
                }
            }

            if (failed)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends the one-byte GetDeviceType command and accepts a reply of up to 55 bytes. The reply
        /// stays in Globals.TempBuf, and the return value is SendCommand's result.
        /// </summary>
        public static bool DevType()
        {
            using (var memoryStream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memoryStream))
                {
                    writer.Write((byte)EnumFrCommand.GetDeviceType);

                    var data = memoryStream.ToArray();

                    DataSendEvent?.Invoke(BitConverter.ToString(data), ((EnumFrCommand)data[0]).ToString());
                    if (SendCommand(data, 55, true, true))
                    {
                        return true;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// The payload is the command byte, mode as one byte (the cast keeps only the low eight
        /// bits, so 257 is sent as 1), then Password through Globals.StrToBCD. SendCommand's result
        /// is discarded, so callers must read Globals.ErrorCode. The frame is also written to the
        /// console as a hex string.
        /// </summary>
        public static void ModeEnter(int mode)
        {
            using (var memoryStream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memoryStream))
                {
                    writer.Write((byte)EnumFrCommand.ModeEnter);
                    writer.Write((byte)mode);
                    writer.Write(Globals.StrToBCD(Password));

                    var data = memoryStream.ToArray();

                    DataSendEvent?.Invoke(BitConverter.ToString(data), ((EnumFrCommand)data[0]).ToString());
                    Console.WriteLine(BitConverter.ToString(data));
                    SendCommand(data, 6, false, true);
                }
            }
        }

        /// <summary>
        /// Sends the ModeExit command byte alone. As with ModeEnter, the outcome shows only in
        /// Globals.
        /// </summary>
        public static void ModeExit()
        {
            using (var memoryStream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memoryStream))
                {
                    writer.Write((byte)EnumFrCommand.ModeExit);

                    var data = memoryStream.ToArray();

                    DataSendEvent?.Invoke(BitConverter.ToString(data), ((EnumFrCommand)data[0]).ToString());
                    SendCommand(data, 6, false, true);
                }
            }
        }

        /// <summary>
        /// Expects text that starts DD.MM.YYYY and sends the date as six digits DDMMYY through
        /// Globals.StrToBCD. Trace: DD.MM.YYYY HH:MM:SS loses its dots to DDMMYYYY HH:MM:SS,
        /// Remove(4, 2) drops the century digits to DDMMYY HH:MM:SS, and the last Remove keeps the
        /// first six characters. Fewer than eight characters after the dots are removed makes
        /// Remove throw.
        /// </summary>
        public static bool ProgDateFR(string Str_WrDate)
        {
            // Cleared first, so a true value after the call can only come from the status-0x16
            // path in SendCommand during this exchange.
            Globals.again = false;
            Str_WrDate = Str_WrDate.Replace(".", "");
            Str_WrDate = Str_WrDate.Remove(4, 2);
            Str_WrDate = Str_WrDate.Remove(6, (Str_WrDate.Length - 6));
            using (var memoryStream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memoryStream))
                {
                    writer.Write((byte)EnumFrCommand.SetDate);
                    writer.Write(Globals.StrToBCD(Str_WrDate));

                    var data = memoryStream.ToArray();

                    DataSendEvent?.Invoke(BitConverter.ToString(data), ((EnumFrCommand)data[0]).ToString());
                    return SendCommand(data, 6, false, true);
                }
            }
        }

        /// <summary>
        /// Drops the first eleven characters, so the time must start at index 11, as in DD.MM.YYYY
        /// HH:MM:SS. The colons are then removed, leaving HHMMSS for Globals.StrToBCD. A string
        /// shorter than eleven characters makes Remove throw.
        /// </summary>
        public static bool ProgTimeFR(string strWrTime)
        {
            strWrTime = strWrTime.Remove(0, 11);
            strWrTime = strWrTime.Replace(":", "");
            using (var memoryStream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memoryStream))
                {
                    writer.Write((byte)EnumFrCommand.SetTime);
                    writer.Write(Globals.StrToBCD(strWrTime));
                    var data = memoryStream.ToArray();
                    DataSendEvent?.Invoke(BitConverter.ToString(data), ((EnumFrCommand)data[0]).ToString());
                    return SendCommand(data, 6, false, true);
                }
            }
        }

        /// <summary>
        /// Payload: the command byte, a zero byte, then the sale type as one byte. The result is
        /// discarded, so success must be read from Globals.ErrorCode.
        /// </summary>
        public static void OpenCheque(EnumSaleType saleType)
        {
            using (var memoryStream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memoryStream))
                {
                    writer.Write((byte)EnumFrCommand.OpenCheque);
                    writer.Write((byte)0);
                    writer.Write((byte)saleType);

                    var data = memoryStream.ToArray();

                    DataSendEvent?.Invoke(BitConverter.ToString(data), ((EnumFrCommand)data[0]).ToString());
                    SendCommand(data, 6, true, true);
                }
            }
        }
        /// <summary>
        /// A one-byte command. The reply status is checked like any other, but the outcome is left
        /// in Globals rather than returned.
        /// </summary>
        public static void OpenCashDrawer()
        {
            using (var memoryStream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memoryStream))
                {
                    writer.Write((byte)EnumFrCommand.OpenCashDrawer);

                    var data = memoryStream.ToArray();

                    DataSendEvent?.Invoke(BitConverter.ToString(data), ((EnumFrCommand)data[0]).ToString());
                    SendCommand(data, 6, true, true);
                }
            }
        }

        /// <summary>
        /// Sends the CancelCheque byte alone. A failure, such as status 0x9A, shows only in
        /// Globals.
        /// </summary>
        public static void CancelCheque()
        {
            using (var memoryStream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memoryStream))
                {
                    writer.Write((byte)EnumFrCommand.CancelCheque);

                    var data = memoryStream.ToArray();

                    DataSendEvent?.Invoke(BitConverter.ToString(data), ((EnumFrCommand)data[0]).ToString());
                    SendCommand(data, 6, true, true);
                }
            }
        }

        /// <summary>
        /// Payload: command, register type, then totalType, or saleType when totalType is Empty,
        /// and finally paymentType. The payment byte is always sent, even when it is left at Empty.
        /// Up to 50 reply bytes are accepted, and the register value must be parsed from
        /// Globals.TempBuf.
        /// </summary>
        public static void GetRegister(EnumRegisterType registerType, EnumPaymentType paymentType = EnumPaymentType.Empty, EnumSaleType saleType = EnumSaleType.Empty, EnumTotalType totalType = EnumTotalType.Empty)
        {
            using (var memoryStream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memoryStream))
                {
                    writer.Write((byte)EnumFrCommand.GetRegister);
                    writer.Write((byte)registerType);
                    if (totalType != EnumTotalType.Empty)
                    {
                        writer.Write((byte)totalType);
                    }
                    else
                    {
                        writer.Write((byte)saleType);
                    }
                    writer.Write((byte)paymentType);


                    var data = memoryStream.ToArray();

                    DataSendEvent?.Invoke(BitConverter.ToString(data), ((EnumFrCommand)data[0]).ToString());
                    SendCommand(data, 50, true, true);
                }
            }
        }

        /// <summary>
        /// Price and amount are each written as ten-digit, zero-padded decimal text through
        /// Globals.StrToBCD; for example, price 12345 becomes 0000012345. The section byte is
        /// appended only for a sale, so a refund frame is one byte shorter. Up to 100 reply bytes
        /// are accepted, and the result is discarded.
        /// </summary>
        public static void AddOrRefundInCheque(int price, int amount, int section = 1, bool isRefund = false)
        {
            var commandCode = isRefund
                ? (byte)EnumFrCommand.ReturnGoodFromCheque
                : (byte)EnumFrCommand.RegisterGoodInCheque;

            using (var memoryStream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memoryStream))
                {
                    writer.Write(commandCode);
                    writer.Write((byte)0); //Byte password
                    writer.Write(Globals.StrToBCD(price.ToString("0000000000")));
                    writer.Write(Globals.StrToBCD(amount.ToString("0000000000")));
                    if (!isRefund)
                    {
                        // The byte cast keeps only the low eight bits of section, so section
                        // numbers above 255 wrap around.
                        writer.Write((byte)section);
                    }

                    var data = memoryStream.ToArray();

                    DataSendEvent?.Invoke(BitConverter.ToString(data), ((EnumFrCommand)data[0]).ToString());
                    SendCommand(data, 100, true, true);
                }
            }
        }

        /// <summary>
        /// Sends the GetSumInCashDrawer byte and accepts up to 30 reply bytes. The amount reaches callers only
        /// through Globals.TempBuf.
        /// </summary>
        public static void GetSumInCashDrawer()
        {
            using (var memoryStream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memoryStream))
                {
                    writer.Write((byte)EnumFrCommand.GetSumInCashDrawer);

                    var data = memoryStream.ToArray();

                    DataSendEvent?.Invoke(BitConverter.ToString(data), ((EnumFrCommand)data[0]).ToString());
                    SendCommand(data, 30, true, true);
                }
            }
        }

        /// <summary>
        /// Same exchange shape as GetSumInCashDrawer, with the GetLastXReportSum command; the reply
        /// is left in Globals.TempBuf.
        /// </summary>
        public static void GetLastXReportSum()
        {
            using (var memoryStream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memoryStream))
                {
                    writer.Write((byte)EnumFrCommand.GetLastXReportSum);

                    var data = memoryStream.ToArray();

                    DataSendEvent?.Invoke(BitConverter.ToString(data), ((EnumFrCommand)data[0]).ToString());
                    SendCommand(data, 30, true, true);
                }
            }
        }

        /// <summary>
        /// Payload: command, zero byte, payment type, then the sum as ten-digit text through
        /// StrToBCD; for example, 2500 becomes 0000002500. A reply of up to 30 bytes is accepted.
        /// </summary>
        public static void AddPaymentInCheque(EnumPaymentType paymentType, int sum)
        {
            using (var memoryStream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memoryStream))
                {
                    writer.Write((byte)EnumFrCommand.AddPaymentInCheque);
                    writer.Write((byte)0);//Byte password
                    writer.Write((byte)paymentType);//Byte Payment type
                    writer.Write(Globals.StrToBCD(sum.ToString("0000000000")));//Str(12) sum

                    var data = memoryStream.ToArray();

                    DataSendEvent?.Invoke(BitConverter.ToString(data), ((EnumFrCommand)data[0]).ToString());
                    SendCommand(data, 30, true, true);
                }
            }
        }

        /// <summary>
        /// Same payload layout as AddPaymentInCheque, but with the CloseCheque command and a
        /// reply limit of 6 bytes. The outcome shows only in Globals.
        /// </summary>
        public static void CloseCheque(EnumPaymentType paymentType, int sum)
        {
            using (var memoryStream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memoryStream))
                {
                    writer.Write((byte)EnumFrCommand.CloseCheque);
                    writer.Write((byte)0);//Byte password
                    writer.Write((byte)paymentType);//Byte Payment type
                    writer.Write(Globals.StrToBCD(sum.ToString("0000000000")));//Str(12) sum

                    var data = memoryStream.ToArray();

                    DataSendEvent?.Invoke(BitConverter.ToString(data), ((EnumFrCommand)data[0]).ToString());
                    SendCommand(data, 6, true, true);
                }
            }
        }

        /// <summary>
        /// Any mode other than 0, 1 or 2 leaves EnumFrCommand.Unknown, and that byte is still sent.
        /// The text is encoded in code page 866 with no length limit here, so it must fit in TxBuf
        /// after escaping, or SendCommand throws.
        /// </summary>
        public static void PrintText(string text, int mode = 1) //mode 0 - print account number, 1 - print text, 2 - print name of good
        {
            var command = EnumFrCommand.Unknown;

            if (mode == 0)
            {
                command = EnumFrCommand.PrintAccountNumber;
            }

            if (mode == 1)
            {
                command = EnumFrCommand.PrintText;
            }

            if (mode == 2)
            {
                command = EnumFrCommand.PrintNameOfGood;
            }

            using (var memoryStream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memoryStream))
                {
                    writer.Write((byte)command);
                    writer.Write(Encoding.GetEncoding(866).GetBytes(text));

                    var data = memoryStream.ToArray();

                    DataSendEvent?.Invoke(BitConverter.ToString(data), ((EnumFrCommand)data[0]).ToString());
                    SendCommand(data, 6, true, true);
                }
            }
        }

        /// <summary>
        /// Sends the PrintHeaderOfCheque byte alone, with a 6-byte reply limit.
        /// </summary>
        public static void PrintHeaderOfCheque()
        {
            using (var memoryStream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memoryStream))
                {
                    writer.Write((byte)EnumFrCommand.PrintHeaderOfCheque);

                    var data = memoryStream.ToArray();

                    DataSendEvent?.Invoke(BitConverter.ToString(data), ((EnumFrCommand)data[0]).ToString());
                    SendCommand(data, 6, false, true);
                }
            }
        }

        /// <summary>
        /// Sends the PrintFooterOfCheque byte alone, with a 6-byte reply limit.
        /// </summary>
        public static void PrintFooterOfCheque()
        {
            using (var memoryStream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memoryStream))
                {
                    writer.Write((byte)EnumFrCommand.PrintFooterOfCheque);

                    var data = memoryStream.ToArray();

                    DataSendEvent?.Invoke(BitConverter.ToString(data), ((EnumFrCommand)data[0]).ToString());
                    SendCommand(data, 6, false, true);
                }
            }
        }

        /// <summary>
        /// BinaryWriter.Write(int) emits four little-endian bytes, so the three calls below append
        /// twelve zero bytes after the command byte.
        /// </summary>
        public static void DemoPrn()
        {
            using (var memoryStream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memoryStream))
                {
                    writer.Write((byte)EnumFrCommand.Demo);
                    writer.Write(0);
                    writer.Write(0);
                    writer.Write(0);

                    var data = memoryStream.ToArray();

                    DataSendEvent?.Invoke(BitConverter.ToString(data), ((EnumFrCommand)data[0]).ToString());
                    SendCommand(data, 6, false, true);
                }
            }
        }

        /// <summary>
        /// A status request that accepts up to 55 reply bytes. Callers read the result from
        /// Globals.TempBuf.
        /// </summary>
        public static void GetStatusPtk()
        {
            using (var memoryStream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memoryStream))
                {
                    writer.Write((byte)EnumFrCommand.GetStatusPtk);

                    var data = memoryStream.ToArray();

                    DataSendEvent?.Invoke(BitConverter.ToString(data), ((EnumFrCommand)data[0]).ToString());
                    SendCommand(data, 55, true, true);
                }
            }
        }

        /// <summary>
        /// Same as GetStatusPtk, with the GetStatusCodePtk command byte.
        /// </summary>
        public static void GetStatusCodePtk()
        {
            using (var memoryStream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memoryStream))
                {
                    writer.Write((byte)EnumFrCommand.GetStatusCodePtk);

                    var data = memoryStream.ToArray();

                    DataSendEvent?.Invoke(BitConverter.ToString(data), ((EnumFrCommand)data[0]).ToString());
                    SendCommand(data, 55, true, true);
                }
            }
        }

        /// <summary>
        /// Payload: command, zero byte, then, when message is non-empty, at most 38 characters
        /// encoded in code page 866, one byte per character. Returns SendCommand's result, so
        /// status 0x00 or 0x01 both give true.
        /// </summary>
        public static bool OpenShift(string message = null)
        {
            using (var memoryStream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memoryStream))
                {
                    writer.Write((byte)EnumFrCommand.OpenShift);
                    writer.Write((byte)0);

                    if (!string.IsNullOrEmpty(message))
                    {
                        writer.Write(ConvertTo866(message, 38));
                    }

                    var data = memoryStream.ToArray();

                    DataSendEvent?.Invoke(BitConverter.ToString(data), ((EnumFrCommand)data[0]).ToString());
                    if (SendCommand(data, 6, true, true))
                    {
                        return true;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Sends the CloseShift byte alone; whether it succeeded shows only in Globals.
        /// </summary>
        public static void CloseShift()
        {
            using (var memoryStream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memoryStream))
                {
                    writer.Write((byte)EnumFrCommand.CloseShift);

                    var data = memoryStream.ToArray();

                    DataSendEvent?.Invoke(BitConverter.ToString(data), ((EnumFrCommand)data[0]).ToString());
                    SendCommand(data, 6, true, true);
                }
            }
        }

        /// <summary>
        /// Sends the XReport command with reportType as the second byte, so the same call
        /// serves every EnumReportType; the default selects XReport. Returns SendCommand's result.
        /// </summary>
        public static bool PrintXReport(EnumReportType reportType = EnumReportType.XReport)
        {
            using (var memoryStream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memoryStream))
                {
                    writer.Write((byte)EnumFrCommand.XReport);
                    writer.Write((byte)reportType);

                    var data = memoryStream.ToArray();

                    DataSendEvent?.Invoke(BitConverter.ToString(data), ((EnumFrCommand)data[0]).ToString());
                    if (SendCommand(data, 6, true, true))
                    {
                        return true;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// isOut selects PayOut instead of PayIn; the payload is otherwise the same. It is a zero
        /// byte and the sum as ten-digit text through StrToBCD; for example, 500 becomes
        /// 0000000500.
        /// </summary>
        public static void PayInOut(int sum, bool isOut = false)
        {
            var commandCode = EnumFrCommand.PayIn;

            if (isOut)
            {
                commandCode = EnumFrCommand.PayOut;
            }

            using (var memoryStream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memoryStream))
                {
                    writer.Write((byte)commandCode);
                    writer.Write((byte)0);
                    writer.Write(Globals.StrToBCD(sum.ToString("0000000000")));

                    var data = memoryStream.ToArray();

                    DataSendEvent?.Invoke(BitConverter.ToString(data), ((EnumFrCommand)data[0]).ToString());
                    SendCommand(data, 6, true, true);
                }
            }
        }

        /// <summary>
        /// The three enum arguments each go out as one byte after the zero byte. The width of the
        /// sum depends on typeDiscount: Percentage formats it as six digits (500 gives
        /// 000500), and any other value uses ten (0000000500).
        /// </summary>
        public static void AddDiscount(EnumAreaDiscount area, EnumTypeDiscount typeDiscount, EnumPath enumPath, int sum)
        {
            using (var memoryStream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memoryStream))
                {
                    writer.Write((byte)EnumFrCommand.Discount);
                    writer.Write((byte)0);
                    writer.Write((byte)area);
                    writer.Write((byte)typeDiscount);
                    writer.Write((byte)enumPath);
                    writer.Write(typeDiscount == EnumTypeDiscount.Percentage ? Globals.StrToBCD(sum.ToString("000000")) : Globals.StrToBCD(sum.ToString("0000000000")));

                    var data = memoryStream.ToArray();

                    DataSendEvent?.Invoke(BitConverter.ToString(data), ((EnumFrCommand)data[0]).ToString());
                    SendCommand(data, 30, true, true);
                }
            }
        }

        /// <summary>
        /// Keeps at most length characters from the start of message, then encodes them in code
        /// page 866. A 50-character message with length 38 therefore yields 38 bytes. message must
        /// not be null; OpenShift checks that before calling.
        /// </summary>
        private static byte[] ConvertTo866(string message, int length)
        {
            var messageLength = message.Length;

            if (message.Length > length)
            {
                messageLength = length;
            }

            message = message.Substring(0, messageLength);

            return Encoding.GetEncoding(866).GetBytes(message);
        }
    }
}
