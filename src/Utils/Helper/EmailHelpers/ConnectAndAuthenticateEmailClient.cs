// Foreign (helper G1 owns ConnectAndAuthenticateEmailClient): an empty stand-in so that EmailService can be built;
// none of the EmailService members in this build calls it.
public class ConnectAndAuthenticateEmailClient
{
}
