/*
 * PelvaVanRules: the rule-expression language parsed by ExpressionParser.
 * Precedence, loosest first: OR, AND, NOT, IN/CONTAINS, comparison, + -, * / %, unary minus.
 * Keywords match ignoring case. Examples:
 *   crew.onDutyMinutes > crew.hosLimitMinutes
 *   block.occupied AND NOT ANY(t IN trains : t.speed > 0)
 *   signal.aspect IN ["Stop", "Restricting"]
 *   COUNT(trains) >= MAX(2, route.capacity)
 *
 * PelvaVanRulesLexer.cs and PelvaVanRulesParser.cs are generated from this file with:
 *   npx antlr-ng@1.0.10 -Dlanguage=CSharp -p NorraTia.Application.Rules.Grammar -l false -v true -o . PelvaVanRules.g4
 * then delete the visitor files it writes (PelvaVanRulesVisitor.cs, PelvaVanRulesBaseVisitor.cs,
 * *.interp, *.tokens): the parser keeps the Accept methods that call IPelvaVanRulesVisitor.
 */
grammar PelvaVanRules;

options { caseInsensitive = true; }

expression       : orExpression ;
orExpression     : andExpression (OR andExpression)* ;
andExpression    : notExpression (AND notExpression)* ;
notExpression    : NOT notExpression | membership ;
membership       : comparison (membershipOp comparison)? ;
membershipOp     : IN | CONTAINS ;
comparison       : addition (comparisonOp addition)? ;
comparisonOp     : EQ | NEQ | GT | GTE | LT | LTE ;
addition         : multiplication ((PLUS | MINUS) multiplication)* ;
multiplication   : unary ((STAR | SLASH | PERCENT) unary)* ;
unary            : MINUS unary | primary ;
primary          : literal
                 | collectionOp
                 | functionCall
                 | propertyAccess
                 | listLiteral
                 | LPAREN expression RPAREN
                 ;
literal          : INTEGER | DECIMAL | STRING | TRUE | FALSE | NULL ;
propertyAccess   : IDENTIFIER (DOT IDENTIFIER)* ;
functionCall     : IDENTIFIER LPAREN (expression (COMMA expression)*)? RPAREN ;
collectionOp     : COUNT LPAREN collectionSource RPAREN
                 | (ANY | ALL | NONE) LPAREN IDENTIFIER IN collectionSource COLON expression RPAREN
                 ;
collectionSource : propertyAccess ;
listLiteral      : LBRACKET (expression (COMMA expression)*)? RBRACKET ;

AND      : 'and' ;
OR       : 'or' ;
NOT      : 'not' ;
IN       : 'in' ;
CONTAINS : 'contains' ;
COUNT    : 'count' ;
ANY      : 'any' ;
ALL      : 'all' ;
NONE     : 'none' ;
TRUE     : 'true' ;
FALSE    : 'false' ;
NULL     : 'null' ;

EQ       : '==' ;
NEQ      : '!=' ;
GTE      : '>=' ;
LTE      : '<=' ;
GT       : '>' ;
LT       : '<' ;
PLUS     : '+' ;
MINUS    : '-' ;
STAR     : '*' ;
SLASH    : '/' ;
PERCENT  : '%' ;
LPAREN   : '(' ;
RPAREN   : ')' ;
LBRACKET : '[' ;
RBRACKET : ']' ;
COMMA    : ',' ;
DOT      : '.' ;
COLON    : ':' ;

DECIMAL    : [0-9]+ '.' [0-9]+ ;
INTEGER    : [0-9]+ ;
STRING     : '"' ('\\' . | ~["\\\r\n])* '"'
           | '\'' ('\\' . | ~['\\\r\n])* '\''
           ;
IDENTIFIER : [a-z_] [a-z0-9_]* ;
WS         : [ \t\r\n]+ -> skip ;
