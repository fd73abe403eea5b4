using System;
using ErrorHandler.Errors;

namespace HardwareComponents.ChargePoints
{
    /// <summary>
    /// Each step invokes its delegate inside try, so exceptions from the delegate, including a null
    /// delegate, become a failure with a message naming the step.
    /// </summary>
    public static class ValidatedExecutionExtensions
    {
        /// <summary>
        /// Execute a desired function randomly and store its return value in an initialized ExecutionType to be able to further do some validation, call other function and return value, etc
        /// </summary>
        /// <typeparam name="TResult">The result value type that you want to be associated with the ValidatedExecutionHandler type</typeparam>
        /// <param name="handler">The ValidatedExecutionHandler type that you initialized before</param>
        /// <param name="getValueFunc">The function you want to execute and the return value assigned to the ValidatedExecutionHandler</param>
        /// <param name="param">Param to pass to the function, use Tuple type for multiple parameters, or leave it if not needed</param>
        /// <returns>The same ValidatedExecutionHandler type that was passed with a new result value assigned</returns>
        public static ValidatedExecution<TResult> Execute<TInput, TResult>(this ValidatedExecution<TResult> handler,
            Func<TInput, TResult?> getValueFunc, TInput param) where TResult : struct
        {
            try
            {
                // Runs even when the handler is already invalid. On an exception ResultValue keeps
                // its previous value.
                handler.ResultValue = getValueFunc(param);
            }
            catch (Exception ex)
            {
                handler.Failure("Execute failed with exception = " + ex.Message);
            }
            return handler;
        } 

        /// <summary>
        /// Validate the result contained inside the ValidatedExecutionHandler type passed
        /// </summary>
        /// <typeparam name="TResult">The result value type that you want to be associated with the ValidatedExecutionHandler type</typeparam>
        /// <param name="handler">The ValidatedExecutionHandler type that you initialized before</param>
        /// <param name="matchResultSuccessPredicate">The matching function you want to test your result against. This return will determine if the result is valid according to the match function or not!</param>
        /// <returns>Returns the ValidatedExecutionHandler which was passed to the function with an updated Valid property that is set if the matching function returns true or false (Valid = false)</returns>
        public static ValidatedExecution<TResult> Validate<TResult>(this ValidatedExecution<TResult> handler, Predicate<TResult?> matchResultSuccessPredicate) where TResult : struct
        {
            try
            {
                // Overwrites Valid, so a predicate returning true makes the chain valid again
                // after an earlier failure while ErrorMessage is kept. The predicate receives null
                // when no result was set.
                handler.Valid = matchResultSuccessPredicate(handler.ResultValue);
            }
            catch (Exception ex)
            {
                handler.Failure("Validate failed with exception = " + ex.Message);
            }
            return handler;
        }

        /// <summary>
        /// Calling an action with the updated Valid property from the ExecutionType passed based on the lambda action that was provided (callingAction)
        /// </summary>
        /// <typeparam name="TResult">The result value type that you want to be associated with the ValidatedExecutionHandler type</typeparam>
        /// <param name="handler">The ValidatedExecutionHandler type that you initialized before</param>
        /// <param name="callingAction">Lambda action to be called using the Valid property from the ValidatedExecutionHandler</param>
        /// <returns>Returns the ValidatedExecutionHandler passed to the function so to retrieve the result or continue using the 'handler'</returns>
        public static ValidatedExecution<TResult> ThanCall<TResult>(this ValidatedExecution<TResult> handler, Action<bool> callingAction) where TResult : struct
        {
            try
            {
                // The action runs in both cases and receives Valid as it stands.
                callingAction(handler.Valid);
            }
            catch (Exception ex)
            {
                handler.Failure("Calling action failed with exception = " + ex.Message);
            }
            return handler;
        }

        /// <summary>
        /// Setting an error based on the Valid value of the ValidatedExecutionHandler
        /// </summary>
        /// <typeparam name="TResult">The result value type that you want to be associated with the ValidatedExecutionHandler type</typeparam>
        /// <typeparam name="TErrorOperation">The operation name type (if it is like an enum member DeviceErrors.ReadRegister then pass DeviceErrors type of that enum)</typeparam>
        /// <typeparam name="TErrorSpecificIdentifier">The specific identifier required by the handleError function, like for storm MAC is string, ChargePointId is int, etc</typeparam>
        /// <param name="handler">The ValidatedExecutionHandler type that you initialized before</param>
        /// <param name="setErrorAction">The lambda action that you want to call for setting the error</param>
        /// <param name="operation">The specific operation resulted in the error</param>
        /// <param name="specificError">The specific error resulted from the unsuccessful operation</param>
        /// <param name="specificIdentifier">The specific identifier required by the handleError function, like for storm MAC is string, ChargePointId is int, etc</param>
        /// <returns>The same ValidatedExecutionHandler passed</returns>
        public static ValidatedExecution<TResult> HandleError<TResult, TErrorOperation, TErrorSpecificIdentifier>(
            this ValidatedExecution<TResult> handler, Action<TErrorOperation, FunctionSpecificErrors, TErrorSpecificIdentifier> setErrorAction, 
            TErrorOperation operation, FunctionSpecificErrors specificError, TErrorSpecificIdentifier specificIdentifier)
            where TResult : struct
        {
            try
            {
                // setErrorAction is called in both cases with NoError or specificError, so the
                // same call both sets and clears the error.
                setErrorAction(operation, handler.Valid ? FunctionSpecificErrors.NoError : specificError,
                    specificIdentifier);
            }
            catch (Exception ex)
            {
                handler.Failure("Handle error failed with exception = " + ex.Message);
            }

            return handler;
        }

        /// <summary>
        /// Return value and the validation from the result stored inside the ValidatedExecutionHandler type passed
        /// </summary>
        /// <typeparam name="TResult">The result value type that you want to be associated with the ValidatedExecutionHandler type</typeparam>
        /// <param name="handler">The ValidatedExecutionHandler type that you initialized before</param>
        /// <returns>Returns a Tuple containing the bool value associated with the validation and a value of TResult type (which is the 'ResultValue' from the ValidatedExecutionHandler passed)</returns>
        public static Tuple<bool, TResult?> Return<TResult>(this ValidatedExecution<TResult> handler) where TResult : struct
        {
            // Valid and ResultValue are independent, so a valid result may still be null.
            return new Tuple<bool, TResult?>(handler.Valid, handler.ResultValue);
        }

        /// <summary>
        /// Return value from the result stored inside the ValidatedExecutionHandler type passed
        /// </summary>
        /// <typeparam name="TResult">The result value type that you want to be associated with the ValidatedExecutionHandler type</typeparam>
        /// <param name="handler">The ValidatedExecutionHandler type that you initialized before</param>
        /// <param name="defaultValue">The default value of an TResult object to pass if the ValidatedExecutionHandler is null or execution was not successful</param>
        /// <returns>Returns a value of TResult type if the execution type is not null, the execution success is true or the value is not null</returns>
        public static TResult ReturnOrDefault<TResult>(this ValidatedExecution<TResult> handler, TResult defaultValue)
            where TResult : struct
        {
            // Gives the default when the result is null or the handler is invalid. Example: a
            // failed Execute after a successful one keeps the old value, yet still yields the
            // default because Valid is false.
            return handler.ResultValue == null
                ? defaultValue
                : (!handler.Valid ? defaultValue : (TResult) handler.ResultValue);
        }
    }
}
