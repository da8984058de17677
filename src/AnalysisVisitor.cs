/*
 * Walks a C# syntax tree and builds, for each declared type, the set of types its code names.
 * Namespace and type declarations set a name prefix, the innermost declared type and its type
 * parameters in fields, visit their children, then restore the old values, so each reference found
 * below is credited to the nearest enclosing type. SimpleType, MemberType and childless
 * ComposedType nodes are reduced to a name without type arguments, skipped if they name a type
 * parameter in scope, paired with a full name from the supplied map and stored in TypeToUsedTypes.
 * Most other nodes just recurse; leaves and unhandled kinds end the walk there.
 */
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.CSharp.Syntax.PatternMatching;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrioritizeTypeDependency
{
    /// <summary>
    /// Each node's AcceptVisitor calls back into the Visit method for its own kind, so dispatch by
    /// node kind happens through the tree rather than a switch here. Nothing clears
    /// TypeToUsedTypes, so results from every tree visited with the same instance accumulate in it.
    /// </summary>
    public class AnalysisVisitor : IAstVisitor
    {
        /// <summary>
        /// Prefix for names declared below: the enclosing namespace's FullName, or inside a type
        /// that type's dotted name; null at top level, in which case names get no prefix.
        /// </summary>
        private string _currentNamespace;
        /// <summary>
        /// Innermost type being declared; used types are credited to it alone, so a nested type's
        /// references are not added to its outer type. Null outside any type declaration, and then
        /// AddUsedType records nothing.
        /// </summary>
        private TypeFqn _currentDeclaredType;
        /// <summary>
        /// Type parameter names of all enclosing types and methods. A list rather than a set, so a
        /// name declared by both an outer and an inner scope appears twice and survives the inner
        /// scope's removal.
        /// </summary>
        private List<string> _currentParameterTypes;
        /// <summary>
        /// Gates the console output of PrintUnimplementedVisit; while false, visits of unhandled
        /// node kinds are silent.
        /// </summary>
        private bool printUnimplementedWarning = false;
        /// <summary>
        /// Lookup from a written type name to its candidate full names; AddUsedType takes the first
        /// entry of the set when the name is found.
        /// </summary>
        private Dictionary<string, HashSet<string>> _typeNameToFullTypeName;

        /// <summary>
        /// Each declared type mapped to the types it uses. Declared types are added even when they
        /// use nothing, so they appear with an empty set.
        /// </summary>
        public Dictionary<TypeFqn, HashSet<TypeFqn>> TypeToUsedTypes { get; }
        private HashSet<string> UsedNamespaces { get; }
        /// <summary>
        /// True while visiting inside a type declaration; GetFullTypeName then joins with '+'
        /// instead of '.', marking the next declared type as nested.
        /// </summary>
        private bool InnerType { get; set; }

        /// <summary>
        /// The map is stored by reference, so changes the caller makes to it later are seen by
        /// later lookups.
        /// </summary>
        public AnalysisVisitor(Dictionary<string, HashSet<string>> typeNameToFullTypeName)
        {
            TypeToUsedTypes = new Dictionary<TypeFqn, HashSet<TypeFqn>>();
            UsedNamespaces = new HashSet<string>();
            _currentParameterTypes = new List<string>();
            _currentNamespace = null;
            _typeNameToFullTypeName = typeNameToFullTypeName;
        }

        /// <summary>
        /// Reports node kinds this visitor does not handle. Every caller of this method skips the
        /// node's children, so no types inside those nodes are recorded, whether or not anything is
        /// printed.
        /// </summary>
        private void PrintUnimplementedVisit(AstNode node)
        {
            if (printUnimplementedWarning)
            {
                Console.WriteLine("Unimplemented visit for: " + node.GetType()?.ToString());
            }
        }

        /// <summary>
        /// Sends each direct child back into this visitor through AcceptVisitor, which picks the
        /// Visit method for the child's concrete kind; this is how the walk descends for most node
        /// kinds.
        /// </summary>
        private void VisitChildren(AstNode node)
        {
            // A node without children ends the descent here.
            if (node.Children == null) return;
            foreach (var child in node.Children)
                child.AcceptVisitor(this);
        }

        public void VisitAnonymousMethodExpression(AnonymousMethodExpression anonymousMethodExpression)
        {
            VisitChildren(anonymousMethodExpression);
        }

        public void VisitAnonymousTypeCreateExpression(AnonymousTypeCreateExpression anonymousTypeCreateExpression)
        {
            VisitChildren(anonymousTypeCreateExpression);
        }

        public void VisitArrayCreateExpression(ArrayCreateExpression arrayCreateExpression)
        {
            VisitChildren(arrayCreateExpression);
        }

        public void VisitArrayInitializerExpression(ArrayInitializerExpression arrayInitializerExpression)
        {
            VisitChildren(arrayInitializerExpression);
        }

        public void VisitAsExpression(AsExpression asExpression)
        {
            VisitChildren(asExpression);
        }

        public void VisitAssignmentExpression(AssignmentExpression assignmentExpression)
        {
            VisitChildren(assignmentExpression);
        }

        public void VisitBaseReferenceExpression(BaseReferenceExpression baseReferenceExpression)
        {
            VisitChildren(baseReferenceExpression);
        }

        public void VisitBinaryOperatorExpression(BinaryOperatorExpression binaryOperatorExpression)
        {
            VisitChildren(binaryOperatorExpression);
        }

        public void VisitCastExpression(CastExpression castExpression)
        {
            VisitChildren(castExpression);
        }

        public void VisitCheckedExpression(CheckedExpression checkedExpression)
        {
            VisitChildren(checkedExpression);
        }

        public void VisitConditionalExpression(ConditionalExpression conditionalExpression)
        {
            VisitChildren(conditionalExpression);
        }

        public void VisitDeclarationExpression(DeclarationExpression declarationExpression)
        {
            VisitChildren(declarationExpression);
        }

        public void VisitDefaultValueExpression(DefaultValueExpression defaultValueExpression)
        {
            VisitChildren(defaultValueExpression);
        }

        public void VisitDirectionExpression(DirectionExpression directionExpression)
        {
            VisitChildren(directionExpression);
        }

        /// <summary>
        /// Plain identifiers in expressions are not treated as type references; only AstType nodes
        /// reach AddUsedType, so a name used only as an identifier expression is not recorded.
        /// </summary>
        public void VisitIdentifierExpression(IdentifierExpression identifierExpression)
        {
            return;
        }

        public void VisitIndexerExpression(IndexerExpression indexerExpression)
        {
            VisitChildren(indexerExpression);
        }

        public void VisitInterpolatedStringExpression(InterpolatedStringExpression interpolatedStringExpression)
        {
            VisitChildren(interpolatedStringExpression);
        }

        public void VisitInvocationExpression(InvocationExpression invocationExpression)
        {
            VisitChildren(invocationExpression);
        }

        public void VisitIsExpression(IsExpression isExpression)
        {
            VisitChildren(isExpression);
        }

        public void VisitLambdaExpression(LambdaExpression lambdaExpression)
        {
            VisitChildren(lambdaExpression);
        }

        /// <summary>
        /// The member name is not recorded; types come only from AstType nodes below it, such as a
        /// type reference target or explicit type arguments.
        /// </summary>
        public void VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression)
        {
            VisitChildren(memberReferenceExpression);
        }

        public void VisitNamedArgumentExpression(NamedArgumentExpression namedArgumentExpression)
        {
            VisitChildren(namedArgumentExpression);
        }

        public void VisitNamedExpression(NamedExpression namedExpression)
        {
            VisitChildren(namedExpression);
        }

        public void VisitNullReferenceExpression(NullReferenceExpression nullReferenceExpression)
        {
            return;
        }

        /// <summary>
        /// The created type is a child node, so new Foo() records Foo through that type node's own
        /// visit.
        /// </summary>
        public void VisitObjectCreateExpression(ObjectCreateExpression objectCreateExpression)
        {
            VisitChildren(objectCreateExpression);
        }

        public void VisitOutVarDeclarationExpression(OutVarDeclarationExpression outVarDeclarationExpression)
        {
            VisitChildren(outVarDeclarationExpression);
        }

        public void VisitParenthesizedExpression(ParenthesizedExpression parenthesizedExpression)
        {
            VisitChildren(parenthesizedExpression);
        }

        public void VisitPointerReferenceExpression(PointerReferenceExpression pointerReferenceExpression)
        {
            PrintUnimplementedVisit(pointerReferenceExpression);
        }

        public void VisitPrimitiveExpression(PrimitiveExpression primitiveExpression)
        {
            return;
        }

        public void VisitRecursivePatternExpression(RecursivePatternExpression recursivePatternExpression)
        {
            VisitChildren(recursivePatternExpression);
        }

        /// <summary>
        /// sizeof is not walked, so its operand type is not recorded; stackalloc below is handled
        /// the same way.
        /// </summary>
        public void VisitSizeOfExpression(SizeOfExpression sizeOfExpression)
        {
            PrintUnimplementedVisit(sizeOfExpression);
        }

        public void VisitStackAllocExpression(StackAllocExpression stackAllocExpression)
        {
            PrintUnimplementedVisit(stackAllocExpression);
        }

        public void VisitSwitchExpression(SwitchExpression switchExpression)
        {
            VisitChildren(switchExpression);
        }

        public void VisitSwitchExpressionSection(SwitchExpressionSection switchExpressionSection)
        {
            VisitChildren(switchExpressionSection);
        }

        public void VisitThisReferenceExpression(ThisReferenceExpression thisReferenceExpression)
        {
            VisitChildren(thisReferenceExpression);
        }

        /// <summary>
        /// Throw expressions are not walked, so a type named only inside one is not recorded,
        /// unlike throw statements, whose children are visited.
        /// </summary>
        public void VisitThrowExpression(ThrowExpression throwExpression)
        {
            PrintUnimplementedVisit(throwExpression);
        }

        public void VisitTupleExpression(TupleExpression tupleExpression)
        {
            VisitChildren(tupleExpression);
        }

        public void VisitTypeOfExpression(TypeOfExpression typeOfExpression)
        {
            VisitChildren(typeOfExpression);
        }

        public void VisitTypeReferenceExpression(TypeReferenceExpression typeReferenceExpression)
        {
            VisitChildren(typeReferenceExpression);
        }

        public void VisitUnaryOperatorExpression(UnaryOperatorExpression unaryOperatorExpression)
        {
            VisitChildren(unaryOperatorExpression);
        }

        public void VisitUncheckedExpression(UncheckedExpression uncheckedExpression)
        {
            VisitChildren(uncheckedExpression);
        }

        public void VisitUndocumentedExpression(UndocumentedExpression undocumentedExpression)
        {
            PrintUnimplementedVisit(undocumentedExpression);
        }

        public void VisitWithInitializerExpression(WithInitializerExpression withInitializerExpression)
        {
            VisitChildren(withInitializerExpression);
        }

        /// <summary>
        /// Query syntax is not walked, so types named only inside a query expression or its clauses
        /// are not recorded.
        /// </summary>
        public void VisitQueryExpression(QueryExpression queryExpression)
        {
            PrintUnimplementedVisit(queryExpression);
        }

        public void VisitQueryContinuationClause(QueryContinuationClause queryContinuationClause)
        {
            PrintUnimplementedVisit(queryContinuationClause);
        }

        public void VisitQueryFromClause(QueryFromClause queryFromClause)
        {
            PrintUnimplementedVisit(queryFromClause);
        }

        public void VisitQueryLetClause(QueryLetClause queryLetClause)
        {
            PrintUnimplementedVisit(queryLetClause);
        }

        public void VisitQueryWhereClause(QueryWhereClause queryWhereClause)
        {
            PrintUnimplementedVisit(queryWhereClause);
        }

        public void VisitQueryJoinClause(QueryJoinClause queryJoinClause)
        {
            PrintUnimplementedVisit(queryJoinClause);
        }

        public void VisitQueryOrderClause(QueryOrderClause queryOrderClause)
        {
            PrintUnimplementedVisit(queryOrderClause);
        }

        public void VisitQueryOrdering(QueryOrdering queryOrdering)
        {
            PrintUnimplementedVisit(queryOrdering);
        }

        public void VisitQuerySelectClause(QuerySelectClause querySelectClause)
        {
            PrintUnimplementedVisit(querySelectClause);
        }

        public void VisitQueryGroupClause(QueryGroupClause queryGroupClause)
        {
            PrintUnimplementedVisit(queryGroupClause);
        }

        public void VisitAttribute(ICSharpCode.Decompiler.CSharp.Syntax.Attribute attribute)
        {
            PrintUnimplementedVisit(attribute);
        }

        /// <summary>
        /// Attribute sections end the walk here, so attribute types and their arguments never count
        /// as used types.
        /// </summary>
        public void VisitAttributeSection(AttributeSection attributeSection)
        {
            return;
        }

        /// <summary>
        /// Delegate declarations are neither added to TypeToUsedTypes nor scanned, so types in a
        /// delegate's signature are not recorded.
        /// </summary>
        public void VisitDelegateDeclaration(DelegateDeclaration delegateDeclaration)
        {
            return;
        }

        /// <summary>
        /// Sets the prefix for types declared in this namespace and restores the previous one
        /// afterwards, so declarations that follow the namespace are not prefixed with it.
        /// </summary>
        public void VisitNamespaceDeclaration(NamespaceDeclaration namespaceDeclaration)
        {
            var oldNamespace = _currentNamespace;
            _currentNamespace = namespaceDeclaration.FullName;
            VisitChildren(namespaceDeclaration);
            _currentNamespace = oldNamespace;
        }

        /// <summary>
        /// Registers a type and makes it the target for references found inside it. Both names are
        /// built before the prefix changes, so they use the enclosing prefix. Example: class Foo in
        /// namespace A.B gets name and full name A.B.Foo; a class Bar nested in it sees prefix
        /// A.B.Foo with InnerType set and gets name A.B.Foo.Bar and full name A.B.Foo+Bar.
        /// </summary>
        public void VisitTypeDeclaration(TypeDeclaration typeDeclaration)
        {
            var oldInnerType = InnerType;

            var typeName = GetFqn(typeDeclaration.Name);
            var newTypeFqn = new TypeFqn(typeName, GetFullTypeName(typeDeclaration.Name));
            // Registered before the children are visited, so a type that references nothing still
            // appears with an empty set.
            AddToTypesMap(newTypeFqn);

            // Set only after this type's names are built, so its own full name uses '+' only if it
            // is itself nested.
            InnerType = true;

            var oldDeclaredType = _currentDeclaredType;
            _currentDeclaredType = newTypeFqn;

            List<string> typeParameterNames = GetTypeParameterNames(typeDeclaration.TypeParameters);
            // Added before the children, so references to these parameters in base types,
            // constraints and members are skipped by AddUsedType.
            _currentParameterTypes.AddRange(typeParameterNames);

            var oldNamespace = _currentNamespace;
            // Nested types declared below take this type's dotted name as their prefix.
            _currentNamespace = typeName;

            VisitChildren(typeDeclaration);

            // Removes one occurrence of each name, so an enclosing scope that reuses it keeps its own.
            typeParameterNames.ForEach(item => _currentParameterTypes.Remove(item));

            _currentDeclaredType = oldDeclaredType;
            _currentNamespace = oldNamespace;

            InnerType = oldInnerType;
        }

        /// <summary>
        /// An existing entry is left untouched, so a type whose TypeFqn matches an existing key,
        /// such as one declared in several parts, keeps the references already collected for it.
        /// </summary>
        private void AddToTypesMap(TypeFqn typeFqn)
        {
            if (!TypeToUsedTypes.ContainsKey(typeFqn))
                TypeToUsedTypes.Add(typeFqn, new HashSet<TypeFqn>());
        }

        /// <summary>
        /// Joins the current prefix and the name with '.'; with no prefix the name is returned
        /// unchanged, so Foo at top level stays Foo.
        /// </summary>
        private string GetFqn(String name)
        {
            var result = name;
            if (!string.IsNullOrEmpty(_currentNamespace))
                result = _currentNamespace + '.' + result;
            return result;
        }

        /// <summary>
        /// Like GetFqn but joins with '+' when InnerType is set, giving the nested-type form; a
        /// name with no prefix gets no separator either way.
        /// </summary>
        private string GetFullTypeName(String name)
        {
            var result = name;
            if (!string.IsNullOrEmpty(_currentNamespace))
                result = _currentNamespace + (InnerType ? "+" : ".") + result;
            return result;
        }

        /// <summary>
        /// Collects the declared names in order, so Map&lt;TKey, TValue&gt; gives TKey and TValue.
        /// </summary>
        private static List<string> GetTypeParameterNames(AstNodeCollection<TypeParameterDeclaration> typeParameters)
        {
            return typeParameters.ToList().ConvertAll(input => input.Name);
        }

        public void VisitExtensionDeclaration(ExtensionDeclaration extensionDeclaration)
        {
            VisitChildren(extensionDeclaration);
        }

        public void VisitUsingAliasDeclaration(UsingAliasDeclaration usingAliasDeclaration)
        {
            PrintUnimplementedVisit(usingAliasDeclaration);
        }

        /// <summary>
        /// Using directives are skipped; imported namespaces play no part in forming the recorded
        /// names.
        /// </summary>
        public void VisitUsingDeclaration(UsingDeclaration usingDeclaration)
        {
            return;
        }

        public void VisitExternAliasDeclaration(ExternAliasDeclaration externAliasDeclaration)
        {
            PrintUnimplementedVisit(externAliasDeclaration);
        }

        public void VisitBlockStatement(BlockStatement blockStatement)
        {
            VisitChildren(blockStatement);
        }

        public void VisitBreakStatement(BreakStatement breakStatement)
        {
            VisitChildren(breakStatement);
        }

        public void VisitCheckedStatement(CheckedStatement checkedStatement)
        {
            VisitChildren(checkedStatement);
        }

        public void VisitContinueStatement(ContinueStatement continueStatement)
        {
            VisitChildren(continueStatement);
        }

        public void VisitDoWhileStatement(DoWhileStatement doWhileStatement)
        {
            VisitChildren(doWhileStatement);
        }

        public void VisitEmptyStatement(EmptyStatement emptyStatement)
        {
            PrintUnimplementedVisit(emptyStatement);
        }

        public void VisitExpressionStatement(ExpressionStatement expressionStatement)
        {
            VisitChildren(expressionStatement);
        }

        public void VisitFixedStatement(FixedStatement fixedStatement)
        {
            VisitChildren(fixedStatement);
        }

        public void VisitForeachStatement(ForeachStatement foreachStatement)
        {
            VisitChildren(foreachStatement);
        }

        public void VisitForStatement(ForStatement forStatement)
        {
            VisitChildren(forStatement);
        }

        public void VisitGotoCaseStatement(GotoCaseStatement gotoCaseStatement)
        {
            VisitChildren(gotoCaseStatement);
        }

        public void VisitGotoDefaultStatement(GotoDefaultStatement gotoDefaultStatement)
        {
            VisitChildren(gotoDefaultStatement);
        }

        public void VisitGotoStatement(GotoStatement gotoStatement)
        {
            VisitChildren(gotoStatement);
        }

        public void VisitIfElseStatement(IfElseStatement ifElseStatement)
        {
            VisitChildren(ifElseStatement);
        }

        public void VisitLabelStatement(LabelStatement labelStatement)
        {
            VisitChildren(labelStatement);
        }

        public void VisitLockStatement(LockStatement lockStatement)
        {
            VisitChildren(lockStatement);
        }

        public void VisitReturnStatement(ReturnStatement returnStatement)
        {
            VisitChildren(returnStatement);
        }

        public void VisitSwitchStatement(SwitchStatement switchStatement)
        {
            VisitChildren(switchStatement);
        }

        public void VisitSwitchSection(SwitchSection switchSection)
        {
            VisitChildren(switchSection);
        }

        public void VisitCaseLabel(CaseLabel caseLabel)
        {
            VisitChildren(caseLabel);
        }

        public void VisitThrowStatement(ThrowStatement throwStatement)
        {
            VisitChildren(throwStatement);
        }

        public void VisitTryCatchStatement(TryCatchStatement tryCatchStatement)
        {
            VisitChildren(tryCatchStatement);
        }

        public void VisitCatchClause(CatchClause catchClause)
        {
            VisitChildren(catchClause);
        }

        public void VisitUncheckedStatement(UncheckedStatement uncheckedStatement)
        {
            VisitChildren(uncheckedStatement);
        }

        /// <summary>
        /// Unsafe blocks are not walked, so types named only inside them are not recorded.
        /// </summary>
        public void VisitUnsafeStatement(UnsafeStatement unsafeStatement)
        {
            PrintUnimplementedVisit(unsafeStatement);
        }

        public void VisitUsingStatement(UsingStatement usingStatement)
        {
            VisitChildren(usingStatement);
        }

        public void VisitVariableDeclarationStatement(VariableDeclarationStatement variableDeclarationStatement)
        {
            VisitChildren(variableDeclarationStatement);
        }

        public void VisitLocalFunctionDeclarationStatement(LocalFunctionDeclarationStatement localFunctionDeclarationStatement)
        {
            VisitChildren(localFunctionDeclarationStatement);
        }

        public void VisitWhileStatement(WhileStatement whileStatement)
        {
            VisitChildren(whileStatement);
        }

        public void VisitYieldBreakStatement(YieldBreakStatement yieldBreakStatement)
        {
            VisitChildren(yieldBreakStatement);
        }

        public void VisitYieldReturnStatement(YieldReturnStatement yieldReturnStatement)
        {
            VisitChildren(yieldReturnStatement);
        }

        public void VisitAccessor(Accessor accessor)
        {
            VisitChildren(accessor);
        }

        public void VisitConstructorDeclaration(ConstructorDeclaration constructorDeclaration)
        {
            VisitChildren(constructorDeclaration);
        }

        public void VisitConstructorInitializer(ConstructorInitializer constructorInitializer)
        {
            VisitChildren(constructorInitializer);
        }

        public void VisitDestructorDeclaration(DestructorDeclaration destructorDeclaration)
        {
            VisitChildren(destructorDeclaration);
        }

        public void VisitEnumMemberDeclaration(EnumMemberDeclaration enumMemberDeclaration)
        {
            VisitChildren(enumMemberDeclaration);
        }

        public void VisitEventDeclaration(EventDeclaration eventDeclaration)
        {
            VisitChildren(eventDeclaration);
        }

        public void VisitCustomEventDeclaration(CustomEventDeclaration customEventDeclaration)
        {
            VisitChildren(customEventDeclaration);
        }

        public void VisitFieldDeclaration(FieldDeclaration fieldDeclaration)
        {
            VisitChildren(fieldDeclaration);
        }

        public void VisitIndexerDeclaration(IndexerDeclaration indexerDeclaration)
        {
            VisitChildren(indexerDeclaration);
        }

        /// <summary>
        /// Method type parameters are in scope only while this method's own signature and body are
        /// visited.
        /// </summary>
        public void VisitMethodDeclaration(MethodDeclaration methodDeclaration)
        {
            List<string> typeParameterNames = GetTypeParameterNames(methodDeclaration.TypeParameters);
            _currentParameterTypes.AddRange(typeParameterNames);
            VisitChildren(methodDeclaration);
            typeParameterNames.ForEach(item => _currentParameterTypes.Remove(item));
        }

        public void VisitOperatorDeclaration(OperatorDeclaration operatorDeclaration)
        {
            VisitChildren(operatorDeclaration);
        }

        public void VisitParameterDeclaration(ParameterDeclaration parameterDeclaration)
        {
            VisitChildren(parameterDeclaration);
        }

        public void VisitPropertyDeclaration(PropertyDeclaration propertyDeclaration)
        {
            VisitChildren(propertyDeclaration);
        }

        public void VisitVariableInitializer(VariableInitializer variableInitializer)
        {
            VisitChildren(variableInitializer);
        }

        public void VisitSingleVariableDesignation(SingleVariableDesignation singleVariableDesignation)
        {
            VisitChildren(singleVariableDesignation);
        }

        public void VisitParenthesizedVariableDesignation(ParenthesizedVariableDesignation parenthesizedVariableDesignation)
        {
            VisitChildren(parenthesizedVariableDesignation);
        }

        /// <summary>
        /// Fixed-size buffer fields are not walked, so nothing in them is recorded.
        /// </summary>
        public void VisitFixedFieldDeclaration(FixedFieldDeclaration fixedFieldDeclaration)
        {
            PrintUnimplementedVisit(fixedFieldDeclaration);
        }

        public void VisitFixedVariableInitializer(FixedVariableInitializer fixedVariableInitializer)
        {
            PrintUnimplementedVisit(fixedVariableInitializer);
        }

        /// <summary>
        /// Root of a walk; the namespace, declared type and parameter fields should be at their
        /// initial values here, since only the visits below set and restore them.
        /// </summary>
        public void VisitSyntaxTree(SyntaxTree syntaxTree)
        {
            VisitChildren(syntaxTree);
        }

        /// <summary>
        /// Records the type's own name, without its type arguments, then visits those arguments.
        /// </summary>
        public void VisitSimpleType(SimpleType simpleType)
        {
            // For List<Foo> this records the name RemoveParamType leaves, then Foo through the
            // argument's own visit, each unless it names a type parameter in scope.
            AddUsedType(RemoveParamType(simpleType));

            foreach (var argType in simpleType.TypeArguments)
                argType.AcceptVisitor(this);
        }

        /// <summary>
        /// Used for ComposedType: a node with no children and non-empty text is recorded whole;
        /// otherwise its children are visited, so for Foo[] or Foo? the base type is recorded by
        /// its own visit and the array specifier adds nothing.
        /// </summary>
        private void AddOrVisitChildren(AstType type)
        {
            if (!type.Children.Any() && !string.IsNullOrEmpty(type.ToString()))
            {
                AddUsedType(RemoveParamType(type));
            }
            else
            {
                VisitChildren(type);
            }
        }

        /// <summary>
        /// Records the qualified name Target.MemberName with type arguments removed from the
        /// target, so Outer&lt;int&gt;.Inner becomes Outer.Inner when the target reduces to Outer.
        /// The target is not visited, so type arguments on it are not recorded; only the member's
        /// own arguments are.
        /// </summary>
        public void VisitMemberType(MemberType memberType)
        {
            // With an empty target text, just the member name is used.
            var name = (!string.IsNullOrEmpty(memberType.Target.ToString()) ? RemoveParamType(memberType.Target) + '.' : "") + memberType.MemberName;

            AddUsedType(name);

            foreach (var argType in memberType.TypeArguments)
                argType.AcceptVisitor(this);
        }

        /// <summary>
        /// Whether a name is a type parameter is decided by string comparison only, so a dotted
        /// name from VisitMemberType never matches one, and a type whose written name equals a
        /// parameter in scope is skipped as well.
        /// </summary>
        private void AddUsedType(string type)
        {
            // Do nothing if it is a type parameter
            if (_currentParameterTypes.Contains(type)) return;

            // Names met outside every type declaration are dropped.
            if (_currentDeclaredType != null)
            {
                // A known name takes the first full name its set enumerates, in an order HashSet
                // does not define, or null if the set is empty; an unknown name uses the written
                // name as its full name.
                var fqn = _typeNameToFullTypeName.ContainsKey(type) ? _typeNameToFullTypeName[type].FirstOrDefault() : type;
                TypeFqn typeFqn = new TypeFqn(type, fqn);

                // VisitTypeDeclaration normally adds the entry already; this creates it if not.
                if (!TypeToUsedTypes.TryGetValue(_currentDeclaredType, out HashSet<TypeFqn> usedTypes))
                {
                    usedTypes = new HashSet<TypeFqn>();
                    TypeToUsedTypes.Add(_currentDeclaredType, usedTypes);
                }
                // Repeated references are merged by the set under TypeFqn's equality.
                usedTypes.Add(typeFqn);
            }
        }

        /// <summary>
        /// Reduces a type's text to a name without type arguments by looking at its first two
        /// children. With one child or none, the full text is kept. A SimpleType with a non-empty
        /// first child becomes that child's text; other types become first.second when both texts
        /// are non-empty, otherwise the full text.
        /// </summary>
        private string RemoveParamType(AstType type)
        {
            var typeString = type.ToString();
            var children = type.Children.ToArray();
            if (children.Length > 1)
            {
                string target = children[0].ToString();
                string name = children[1].ToString();
                // Remove param type if exists
                if (type is SimpleType && !string.IsNullOrEmpty(target))
                    typeString = target;
                else if (!string.IsNullOrEmpty(target) && !string.IsNullOrEmpty(name))
                    typeString = target + '.' + name;
            }
            return typeString;
        }

        public void VisitTupleType(TupleAstType tupleType)
        {
            VisitChildren(tupleType);
        }

        public void VisitTupleTypeElement(TupleTypeElement tupleTypeElement)
        {
            VisitChildren(tupleTypeElement);
        }

        public void VisitComposedType(ComposedType composedType)
        {
            AddOrVisitChildren(composedType);
        }

        public void VisitArraySpecifier(ArraySpecifier arraySpecifier)
        {
            return;
        }

        /// <summary>
        /// Keyword types such as int and string are not recorded.
        /// </summary>
        public void VisitPrimitiveType(PrimitiveType primitiveType)
        {
            return;
        }

        public void VisitComment(Comment comment)
        {
            return;
        }

        public void VisitPreProcessorDirective(PreProcessorDirective preProcessorDirective)
        {
            VisitChildren(preProcessorDirective);
        }

        public void VisitDocumentationReference(DocumentationReference documentationReference)
        {
            PrintUnimplementedVisit(documentationReference);
        }

        /// <summary>
        /// Adds nothing; the parameter names were already collected by the declaring type or
        /// method.
        /// </summary>
        public void VisitTypeParameterDeclaration(TypeParameterDeclaration typeParameterDeclaration)
        {
            return;
        }

        /// <summary>
        /// Types named in a constraint are recorded against the declaring type; a reference to the
        /// constrained parameter itself is skipped as a type parameter in scope.
        /// </summary>
        public void VisitConstraint(Constraint constraint)
        {
            VisitChildren(constraint);
        }

        public void VisitCSharpTokenNode(CSharpTokenNode cSharpTokenNode)
        {
            return;
        }

        public void VisitIdentifier(Identifier identifier)
        {
            return;
        }

        public void VisitInterpolation(Interpolation interpolation)
        {
            VisitChildren(interpolation);
        }

        public void VisitInterpolatedStringText(InterpolatedStringText interpolatedStringText)
        {
            return;
        }

        public void VisitNullNode(AstNode nullNode)
        {
            PrintUnimplementedVisit(nullNode);
        }

        public void VisitErrorNode(AstNode errorNode)
        {
            PrintUnimplementedVisit(errorNode);
        }

        public void VisitPatternPlaceholder(AstNode placeholder, Pattern pattern)
        {
            PrintUnimplementedVisit(placeholder);
        }

        /// <summary>
        /// Function pointer types are not walked, so the types in their signatures are not
        /// recorded.
        /// </summary>
        public void VisitFunctionPointerType(FunctionPointerAstType functionPointerType)
        {
            PrintUnimplementedVisit(functionPointerType);
        }

        public void VisitInvocationType(InvocationAstType invocationType)
        {
            VisitChildren(invocationType);
        }
    }
}
