/*
 * Wraps one error value from one of three enums and maps it to a short display string, an LED code
 * and a severity, each found by a type switch on the stored value that forwards to a static lookup
 * table for that enum. Severity alone drives CompareTo, which is how ErrorHandlerChargePoint picks
 * the worst of its active errors with Max. ToErrorState packs the string, the LED code and an
 * active flag into the ErrorState the handlers compare and signal. Any enum member missing from a
 * table throws ArgumentOutOfRangeException when that property is read.
 */
using System;
using ErrorHandler.Errors;
using ErrorHandler.Errors.Internal;

namespace ErrorHandler
{
    /// <summary>
    /// Ordering is by Severity only, so two different errors with the same severity compare as
    /// equal.
    /// </summary>
    public class EChargeError : IComparable<EChargeError>
    {
        /// <summary>
        /// Holds the boxed enum value; because only the three constructors set it, it is never null
        /// and is always one of the three switched types, so the default branches below cannot be
        /// reached through these constructors.
        /// </summary>
        private readonly object _value;

        public EChargeError(InitializationErrors value)
        {
            _value = value;
        }

        public EChargeError(DlmErrors value)
        {
            _value = value;
        }

        public EChargeError(ChargePointErrorsInternal value)
        {
            _value = value;
        }

        /// <summary>
        /// Resolved on every read rather than cached; ErrorHandlerBase compares this text to decide
        /// whether to raise LastErrorChanged.
        /// </summary>
        public string KnxString
        {
            get
            {
                switch (_value)
                {
                case InitializationErrors e:
                    return InitializationErrorToString(e);
                case DlmErrors e:
                    return DlmErrorToString(e);
                case ChargePointErrorsInternal e:
                    return ChargePointErrorToString(e);
                default:
                    throw new InvalidOperationException($"Type not supported: {_value.GetType()}");
                }
            }
        }

        /// <summary>
        /// -1 is the same LED code that ErrorHandlerBase.InitialErrorState uses for its no-error
        /// state.
        /// </summary>
        public int LedCode
        {
            get
            {
                switch (_value)
                {
                case InitializationErrors e:
                    return InitializationErrorToLedCode(e);
                case DlmErrors e:
                    return DlmErrorToLedCode(e);
                case ChargePointErrorsInternal e:
                    return ChargePointErrorToLedCode(e);
                default:
                    throw new InvalidOperationException($"Type not supported: {_value.GetType()}");
                }
            }
        }

        /// <summary>
        /// Higher numbers rank as worse; both NoError members map to 0, below every real error.
        /// </summary>
        public int Severity
        {
            get
            {
                switch (_value)
                {
                case InitializationErrors e:
                    return InitializationErrorToSeverity(e);
                case DlmErrors e:
                    return DlmErrorToSeverity(e);
                case ChargePointErrorsInternal e:
                    return ChargePointErrorToSeverity(e);
                default:
                    throw new InvalidOperationException($"Type not supported: {_value.GetType()}");
                }
            }
        }

        /// <summary>
        /// Example: Configuration (120) against Communication (60) returns 1. A null other throws
        /// NullReferenceException when its Severity is read.
        /// </summary>
        public int CompareTo(EChargeError other)
        {
            if (Severity < other.Severity)
            {
                return -1;
            }
            else if (Severity > other.Severity)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }

        public ErrorState ToErrorState()
        {
            // The active flag comes only from the text, so any value whose string is "No Error"
            // counts as inactive; DlmErrors.OverCurrent, for example, gives (true, "OverCurrent",
            // 3).
            return new ErrorState(!KnxString.Equals("No Error"), KnxString, LedCode);
        }

        /// <summary>
        /// Use only for debugging purposes and logging
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Example: ChargePointErrorsInternal.Communication gives "Comm (3, severity 60)".
            return $"{KnxString} ({LedCode}, severity {Severity})";
        }

        #region Value Conversion Functions

        /// <summary>
        /// Every initialization error shares LED code 5, and there is no no-error member here, so
        /// an initialization error always yields an active state.
        /// </summary>
        private static int InitializationErrorToLedCode(InitializationErrors error)
        {
            switch (error)
            {
            case InitializationErrors.NoChargerConfigured:
            case InitializationErrors.ChargerConfigInvalid:
            case InitializationErrors.ExternalElectricMeterConfigInvalid:
            case InitializationErrors.DynamicLoadManagementMissingAssociation:
            case InitializationErrors.DynamicLoadManagementMaxCurrentTooLow:
            case InitializationErrors.ContactSupport:
                return 5;
            default:
                throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }

        /// <summary>
        /// Every real DLM error shares LED code 3; only NoError gives -1.
        /// </summary>
        private static int DlmErrorToLedCode(DlmErrors error)
        {
            switch (error)
            {
            case DlmErrors.NoError:
                return -1;
            case DlmErrors.InvalidCurrent:
            case DlmErrors.OverCurrent:
            case DlmErrors.SmartMeterTimeout:
                return 3;
            default:
                throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }

        /// <summary>
        /// Configuration errors give 5 and reachability, communication and load-management errors
        /// give 3. The temporary errors and all external meter errors give -1, the same code as
        /// NoError, so they are reported as active without a distinct LED code.
        /// </summary>
        private static int ChargePointErrorToLedCode(ChargePointErrorsInternal error)
        {
            switch (error)
            {
            case ChargePointErrorsInternal.NoError:
                return -1;
            case ChargePointErrorsInternal.Configuration:
            case ChargePointErrorsInternal.ConfigurationExternalElectricMeter:
                return 5;
            case ChargePointErrorsInternal.WrongChargerFound:
            case ChargePointErrorsInternal.NotReachable:
            case ChargePointErrorsInternal.Communication:
            case ChargePointErrorsInternal.LoadManagementInvalidCurrent:
                return 3;
            case ChargePointErrorsInternal.OperationCurrentlyNotPossible:
            case ChargePointErrorsInternal.ValueOutOfRange:
            case ChargePointErrorsInternal.ChargePointSpecificError:
            case ChargePointErrorsInternal.NotReachableExternalElectricMeter:
            case ChargePointErrorsInternal.CommunicationExternalElectricMeter:
            case ChargePointErrorsInternal.ExternalElectricMeterSpecificError:
                return -1;
            default:
                throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }

        /// <summary>
        /// Several texts are shared across enums: "Conf Charger", "Conf EMeter" and "DLM
        /// InvCurrent" come from two enums each. Switching between such errors therefore changes no
        /// ErrorString and raises no LastErrorChanged event.
        /// </summary>
        private static string InitializationErrorToString(InitializationErrors error)
        {
            switch (error)
            {
            case InitializationErrors.NoChargerConfigured:
                return "Conf NoCharger";
            case InitializationErrors.ChargerConfigInvalid:
                return "Conf Charger";
            case InitializationErrors.ExternalElectricMeterConfigInvalid:
                return "Conf EMeter";
            case InitializationErrors.DynamicLoadManagementMissingAssociation:
                return "DLMAssociation";
            case InitializationErrors.DynamicLoadManagementMaxCurrentTooLow:
                return "DLM MaxCurrent";
            case InitializationErrors.ContactSupport:
                return "ContactSupport";
            default:
                throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }

        /// <summary>
        /// NoError returns the exact "No Error" text that ToErrorState checks to clear the active
        /// flag.
        /// </summary>
        private static string DlmErrorToString(DlmErrors error)
        {
            switch (error)
            {
            case DlmErrors.NoError:
                return "No Error";
            case DlmErrors.InvalidCurrent:
                return "DLM InvCurrent";
            case DlmErrors.OverCurrent:
                return "OverCurrent";
            case DlmErrors.SmartMeterTimeout:
                return "SmartMeterTOut";
            default:
                throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }

        /// <summary>
        /// NoError here also returns "No Error", so a charge-point state built from it is inactive.
        /// </summary>
        private static string ChargePointErrorToString(ChargePointErrorsInternal error)
        {
            switch (error)
            {
            case ChargePointErrorsInternal.NoError:
                return "No Error";
            case ChargePointErrorsInternal.Configuration:
                return "Conf Charger";
            case ChargePointErrorsInternal.WrongChargerFound:
                return "WrongCharger";
            case ChargePointErrorsInternal.NotReachable:
                return "NotReachable";
            case ChargePointErrorsInternal.Communication:
                return "Comm";
            case ChargePointErrorsInternal.OperationCurrentlyNotPossible:
                return "OpNotPossible";
            case ChargePointErrorsInternal.ValueOutOfRange:
                return "ValOutOfRange";
            case ChargePointErrorsInternal.LoadManagementInvalidCurrent:
                return "DLM InvCurrent";
            case ChargePointErrorsInternal.ChargePointSpecificError:
                return "ChargerError";
            case ChargePointErrorsInternal.ConfigurationExternalElectricMeter:
                return "Conf EMeter";
            case ChargePointErrorsInternal.NotReachableExternalElectricMeter:
                return "EMeterNotReach";
            case ChargePointErrorsInternal.CommunicationExternalElectricMeter:
                return "EMeter Comm";
            case ChargePointErrorsInternal.ExternalElectricMeterSpecificError:
                return "EMeter Error";
            default:
                throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }

        /// <summary>
        /// At 120 and 130 these outrank every DLM error. ErrorHandlerGateway keeps a new
        /// initialization error only if its severity is strictly higher, so ContactSupport (130)
        /// replaces any earlier one, but a second 120-level error does not replace the first.
        /// </summary>
        private static int InitializationErrorToSeverity(InitializationErrors error)
        {
            switch (error)
            {
            case InitializationErrors.NoChargerConfigured:
            case InitializationErrors.ChargerConfigInvalid:
            case InitializationErrors.ExternalElectricMeterConfigInvalid:
            case InitializationErrors.DynamicLoadManagementMissingAssociation:
            case InitializationErrors.DynamicLoadManagementMaxCurrentTooLow:
                return 120;
            case InitializationErrors.ContactSupport:
                return 130;
            default:
                throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }

        /// <summary>
        /// The order SmartMeterTimeout (90) over OverCurrent (80) over InvalidCurrent (70) matches
        /// the order in which ErrorHandlerGateway.GetCurrentErrorState checks its flags.
        /// </summary>
        private static int DlmErrorToSeverity(DlmErrors error)
        {
            switch (error)
            {
            case DlmErrors.NoError:
                return 0;
            case DlmErrors.SmartMeterTimeout:
                return 90;
            case DlmErrors.InvalidCurrent:
                return 70;
            case DlmErrors.OverCurrent:
                return 80;
            default:
                throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }

        /// <summary>
        /// Configuration errors (120) outrank all runtime errors, LoadManagementInvalidCurrent (90)
        /// is the worst runtime error, and the external meter errors rank lowest (30, 20, 10).
        /// OperationCurrentlyNotPossible and ValueOutOfRange tie at 40 and compare as equal.
        /// </summary>
        private static int ChargePointErrorToSeverity(ChargePointErrorsInternal error)
        {
            switch (error)
            {
            case ChargePointErrorsInternal.NoError:
                return 0;
            case ChargePointErrorsInternal.Configuration:
            case ChargePointErrorsInternal.ConfigurationExternalElectricMeter:
                return 120;
            case ChargePointErrorsInternal.WrongChargerFound:
                return 70;
            case ChargePointErrorsInternal.NotReachable:
                return 80;
            case ChargePointErrorsInternal.Communication:
                return 60;
            case ChargePointErrorsInternal.ChargePointSpecificError:
                return 50;
            case ChargePointErrorsInternal.OperationCurrentlyNotPossible:
                return 40;
            case ChargePointErrorsInternal.ValueOutOfRange:
                return 40;
            case ChargePointErrorsInternal.LoadManagementInvalidCurrent:
                return 90;
            case ChargePointErrorsInternal.NotReachableExternalElectricMeter:
                return 30;
            case ChargePointErrorsInternal.CommunicationExternalElectricMeter:
                return 20;
            case ChargePointErrorsInternal.ExternalElectricMeterSpecificError:
                return 10;
            default:
                throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }

        #endregion
    }
}
