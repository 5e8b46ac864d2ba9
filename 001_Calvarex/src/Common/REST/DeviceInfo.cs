/*
 * Declares an empty internal type with no fields or behavior.
 */
namespace Calvarex.Common.REST
{
  class DeviceInfo
  {
  }
}
