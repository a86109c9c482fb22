/*
 * Declares a callback that takes one ICommunication and returns nothing.
 */
namespace Shared.Base.Stream.Interfaces;

public delegate void ConnectionOpenDelegate(ICommunication communication);
