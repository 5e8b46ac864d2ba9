// Logger, as the Calvarex.ObdeNo.* files call it, is the common one.
global using Logger = Calvarex.Common.Utilities.Logger;
